/*
 * Holds the two names that make up the IPC endpoint as read-only, application-scoped settings.
 * Each one falls back to its DefaultSettingValue when the config file has no value.
 */
namespace LeafComService.Properties
{
    /// <summary>
    /// Where the RmHttpService server listens: ipc://{ServiceNamespace}/{HttpServiceName}.
    /// </summary>
    public sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the one shared instance, so every thread that reads through Default
        /// gets the same object.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("LeafComService")]
        public string ServiceNamespace
        {
            get { return ((string)(this["ServiceNamespace"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("RmHttpService")]
        public string HttpServiceName
        {
            get { return ((string)(this["HttpServiceName"])); }
        }
    }
}
