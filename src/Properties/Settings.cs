/*
 * Holds an alternative user name and password as read-only, application-scoped settings, read
 * through one shared, synchronized Default instance.
 */
namespace Leaf.WebClient.Properties
{
    /// <summary>
    /// Alternative credentials of XMLHttpRequest.open, used when ALT_USERNAME is set.
    /// </summary>
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance, so threads share one settings object through Default.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ALT_USERNAME
        {
            // The default is the empty string, so no alternative user is set unless the config
            // file gives one.
            get { return ((string)(this["ALT_USERNAME"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ALT_PASSWORD
        {
            get { return ((string)(this["ALT_PASSWORD"])); }
        }
    }
}
