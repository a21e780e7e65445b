/*
 * Exposes a browser-style console object to COM clients. assert, debug, error, info, warn and log
 * each put a tag in front of the message and format it with the optional arguments through
 * Configuration.ToConsole. They then release the COM argument in a finally block. count sets a
 * title that BuildString places, with a rising index, in front of every later message.
 * groupCollapsed and groupEnd write opening and closing tag lines around a group. The counter and
 * group title live on the instance, and Instance() returns a shared one created on first use.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using LeafLite.Model.utils;
using LeafComService;

namespace Leaf.WebClient
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class WebConsole : Marshaler, IWebConsole, IDisposable
    {
        #region Constants

        const string warnPrefix = "[WARNING]: ";
        const string infoPrefix = "[INFO]: ";
        const string debugPrefix = "[DEBUG]: ";
        const string errorPrefix = "[ERROR]: ";
        const string logPrefix = "[LOG]: ";
        const string assertPrefix = "[ASSERT]: ";
        const string stackPrefix = "[STACK TRACE]: ";
        /// <summary>
        /// Closes the counter index, as in "req1) ".
        /// </summary>
        const string counterPrefix = ") ";

        /// <summary>
        /// Format strings whose {0} receives the group title, for example "&lt;net&gt;" and
        /// "&lt;/net&gt;".
        /// </summary>
        const string groupStartPrefix = "<{0}>";
        const string groupEndPrefix = "</{0}>";

        #endregion

        #region Static members

        public WebConsole()
        {

        }

        ~WebConsole()
        {
            Dispose();
        }

        private static WebConsole instance = null;
        public static WebConsole Instance()
        {
            if (instance == null)
                instance = new WebConsole();
            return instance;
        }

        #endregion

        public WebConsole constructor()
        {
            // A generation above the maximum forces a full collection; the returned static
            // instance stays null until Instance() has been called.
            GC.Collect(100, GCCollectionMode.Forced);
            return instance;
        }

        public void assert(bool test, string message, [Optional]object optionalParams)
        {
            try
            {
                // The assertion is written only when the test fails; the message serves as the
                // format string, so its {0}-style placeholders take the optional parameters.
                if (!test)
                    Configuration.ToConsole(BuildString(assertPrefix, message), (object[])GetParameters(optionalParams));
            }
            finally
            {
                // The finally block releases the COM argument even when formatting or writing
                // throws.
                ReleaseComObject(optionalParams);
            }
        }

        public void debug(string message, [Optional]object optionalParams)
        {
            try
            {
                Configuration.ToConsole(BuildString(debugPrefix, message), (object[])GetParameters(optionalParams));
            }
            finally
            {
                ReleaseComObject(optionalParams);
            }
        }

        public void error(string message, [Optional]object optionalParams)
        {
            try
            {
                Configuration.ToConsole(BuildString(errorPrefix, message), (object[])GetParameters(optionalParams));
            }
            finally
            {
                ReleaseComObject(optionalParams);
            }
        }

        public void info(string message, [Optional]object optionalParams) 
        {
            try
            {
                Configuration.ToConsole(BuildString(infoPrefix, message), (object[])GetParameters(optionalParams));
            }
            finally
            {
                ReleaseComObject(optionalParams);
            }
        }

        public void warn(string message, [Optional]object optionalParams)
        {
            try
            {
                Configuration.ToConsole(BuildString(warnPrefix, message), (object[])GetParameters(optionalParams));
            }
            finally
            {
                ReleaseComObject(optionalParams);
            }
        }

        public void log(string message, [Optional]object optionalParams)
        {
            try
            {
                Configuration.ToConsole(BuildString(logPrefix, message), (object[])GetParameters(optionalParams));
            }
            finally
            {
                ReleaseComObject(optionalParams);
            }
        }

        public void trace()
        {
            // The message is empty, so the format is the prefix plus "'{0}'", and the current
            // stack trace fills {0}.
            Configuration.ToConsole(BuildString(stackPrefix + "'{0}'", string.Empty), Environment.StackTrace);
        }

        public bool clear()
        {
            return Configuration.ClearConsole();
        }

        public void count(string countTitle)
        {
            // The index resets only when the title changes, so repeated count calls with the same
            // title keep counting; the index grows in BuildString, not here. count("") switches
            // the counter off.
            if (currentCountTitle != countTitle)
            {
                currentCountTitle = countTitle;
                countIdx = 0;
            }
        }

        public void groupCollapsed(string groupTitle)
        {
            currentGroupTitle = groupTitle;
            Configuration.ToConsole(groupStartPrefix, groupTitle);
        }

        public void groupEnd([Optional]object groupTitle)
        {
            string title = GetString(groupTitle);
            // With no title passed, the last groupCollapsed title closes the group.
            title = !string.IsNullOrEmpty(title) ? title : currentGroupTitle;
            Configuration.ToConsole(groupEndPrefix, title);
        }

        #region Members
        string currentGroupTitle = string.Empty;
        #endregion

        #region Counter
        private long countIdx = 0;
        string currentCountTitle = string.Empty;
        #endregion

        #region Methods
        private string BuildString(string prefix, string message)
        {
            // Without a counter title the line starts with the prefix, as in "[INFO]: x". After
            // count("req"), two info("x") calls give "req1) [INFO]: x" and then "req2) [INFO]: x".
            StringBuilder sb = new StringBuilder(string.IsNullOrEmpty(currentCountTitle) ? prefix : string.Empty);

            if (!string.IsNullOrEmpty(currentCountTitle))
            {
                countIdx++;

                sb.Append(currentCountTitle);
                sb.Append(countIdx.ToString());
                sb.Append(counterPrefix);
                sb.Append(prefix);
            }
            sb.Append(message);

            return sb.ToString();
        }
        #endregion
        /// <summary>
        /// Nothing to release here; the finalizer calls this.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
