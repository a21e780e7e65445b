/*
 * Keeps one callback, either a .NET delegate or a script function, and calls it with a sender and
 * an argument. After Dispose clears the reference, TriggerEvent does nothing.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace LeafComService
{
    /// <summary>
    /// Holds one script callback: a .NET delegate, or a script function (a COM dispatch object).
    /// </summary>
    [ComVisible(true)]
    public class ExtendedReadyNasServiceDelegate : IDisposable
    {
        public object ScriptCallbackObject { get; set; }

        public void TriggerEvent(object sender, object arg)
        {
            object callback = this.ScriptCallbackObject;
            Delegate method = callback as Delegate;

            // A delegate is invoked directly. A COM object is invoked through DISPID 0, its
            // default member. Any other value is ignored.
            if (method != null)
                method.DynamicInvoke(sender, arg);
            else if (callback != null && Marshal.IsComObject(callback))
                callback.GetType().InvokeMember("[DISPID=0]", BindingFlags.InvokeMethod, null, callback, new object[] { sender, arg });
        }

        public void Dispose()
        {
            this.ScriptCallbackObject = null;
        }
    }
}
