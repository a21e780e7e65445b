/*
 * Holds the User-Agent string as a read-only, application-scoped setting, shared through one
 * synchronized Default instance.
 */
namespace LeafLite.Model.Properties
{
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// The User-Agent header of every request.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 6.1)")]
        public string USER_AGENT
        {
            // Returns the value from the config file, or the default string above when none is
            // set.
            get { return ((string)(this["USER_AGENT"])); }
        }
    }
}
