using System.Configuration;

namespace Pelvotra.Manager.Pocket.Properties
{
    /// <summary>
    /// The Pocket client's user settings: the sampled device upload speed (0 when not sampled) and
    /// its error margin.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public double DeviceUploadSpeed
        {
            get { return (double)this["DeviceUploadSpeed"]; }
            set { this["DeviceUploadSpeed"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0.2")]
        public double DeviceUploadSpeedErrorMargin
        {
            get { return (double)this["DeviceUploadSpeedErrorMargin"]; }
            set { this["DeviceUploadSpeedErrorMargin"] = value; }
        }
    }
}
