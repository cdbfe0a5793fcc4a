/*
 * Two user-scoped flags, both False by default, read and written by key through the one Default
 * instance. Synchronized wraps that instance for use from several threads, and the values persist
 * only when Save is called.
 */
using System.Configuration;

namespace ValvaRio.Properties
{
    /// <summary>
    /// The user's choices in the main window, kept across restarts.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool ShowMessageBox
        {
            get { return (bool)this["ShowMessageBox"]; }
            set { this["ShowMessageBox"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool IncludeImmediate
        {
            get { return (bool)this["IncludeImmediate"]; }
            set { this["IncludeImmediate"] = value; }
        }
    }
}
