using System;
using System.IO;

namespace LeafLite.Model.utils
{
    public static class Configuration
    {
        /// <summary>
        /// Writes a line to the console, formatted with args when there are any.
        /// </summary>
        public static void ToConsole(string format, params object[] args)
        {
            if (args == null || args.Length == 0)
                Console.WriteLine(format);
            else
                Console.WriteLine(format, args);
        }

        /// <summary>
        /// Clears the console; false when it could not (no console, or its output is redirected).
        /// </summary>
        public static bool ClearConsole()
        {
            if (Console.IsOutputRedirected)
                return false;
            try
            {
                Console.Clear();
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }
    }
}
