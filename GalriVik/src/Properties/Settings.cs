using System.Configuration;

namespace GalriVik.Properties
{
    /// <summary>
    /// User-scoped application settings. w holds the main window's handle, so a second copy of the
    /// program can raise the running one; App resets them on exit.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public long w
        {
            get { return (long)this["w"]; }
            set { this["w"] = value; }
        }
    }
}
