using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace LeafComService
{
    /// <summary>
    /// Base of the COM-visible objects: reads the [Optional] arguments that a script passes
    /// (Type.Missing when left out).
    /// </summary>
    [ComVisible(true)]
    public abstract class Marshaler
    {
        #region Methods

        private static bool IsMissing(object value)
        {
            return value == null || value is Missing;
        }

        /// <summary>
        /// The value as a bool; true when left out (XMLHttpRequest.open's async).
        /// </summary>
        protected bool GetBoolean(object value)
        {
            return IsMissing(value) || Convert.ToBoolean(value);
        }

        protected string GetString(object value)
        {
            return IsMissing(value) ? null : Convert.ToString(value);
        }

        /// <summary>
        /// The format arguments of a script: an object[], a script array (a COM dispatch object
        /// read through its length and index members) or one value.
        /// </summary>
        protected object GetParameters(object value)
        {
            if (IsMissing(value))
                return null;
            if (value is object[])
                return value;
            if (!Marshal.IsComObject(value))
                return new object[] { value };

            Type type = value.GetType();
            int length = Convert.ToInt32(type.InvokeMember("length", BindingFlags.GetProperty, null, value, null));
            object[] parameters = new object[length];
            for (int i = 0; i < length; i++)
                parameters[i] = type.InvokeMember(i.ToString(), BindingFlags.GetProperty, null, value, null);
            return parameters;
        }

        protected void ReleaseComObject(object value)
        {
            if (value != null && Marshal.IsComObject(value))
                Marshal.ReleaseComObject(value);
        }

        #endregion
    }
}
