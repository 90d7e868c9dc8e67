namespace SuperBulkCopy.Properties
{
    using System.Configuration;

    /// <summary>
    /// The library's settings. xmlHttpPath names the upgrade XML: a file, or a URL on this machine.
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("upgrade.xml")]
        public string xmlHttpPath
        {
            get => (string)this["xmlHttpPath"];
            set => this["xmlHttpPath"] = value;
        }
    }
}
