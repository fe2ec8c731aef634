using System;
using System.Globalization;

namespace ZapyaUtilities
{
  /// <summary>
  /// The typed settings the engine and the app read and write. Every setter writes the file at
  /// once (through WriteValue).
  /// </summary>
  public partial class IniFile
  {
    internal const string SettingSection = "Setting";
    internal const string FileSavePathKey = "FileSavePath";
    internal const string DefaultFolderKey = "DefaultFolder";
    internal const string ScanFolderKey = "ScanFolder";
    internal const string LocalDeviceNameKey = "LocalDeviceName";
    internal const string DisplayNameKey = "DisplayName";
    internal const string HotspotPwdKey = "HotspotPwd";
    internal const string LanguageFlagKey = "LanguageFlag";
    internal const string StaticIpKey = "StaticIP";
    internal const string AsymmetricModeKey = "AsymmetricMode";
    internal const string NoRemindTurnoffHotspotKey = "NoRemindTurnoffHotspotWarn";
    internal const string NoRemindCloseWindowKey = "NoRemindCloseWindowWarn";
    internal const string ImeiKey = "Imei";

    /// <summary>The folder received files go to, or "N/A" when none is set.</summary>
    public string GetFileSavePath()
    {
      return NotEmpty(ReadValue(SettingSection, FileSavePathKey), "N/A");
    }

    public void SetFileSavePath(string path)
    {
      WriteValue(SettingSection, FileSavePathKey, path);
    }

    /// <summary>The default folder, "" when unset.</summary>
    public string GetDefaultfold()
    {
      return ReadValue(SettingSection, DefaultFolderKey);
    }

    public void SetDefaultfold(string folder)
    {
      WriteValue(SettingSection, DefaultFolderKey, folder);
    }

    /// <summary>The folder the scan view shares, "" when unset.</summary>
    public string GetScanfold()
    {
      return ReadValue(SettingSection, ScanFolderKey);
    }

    public void SetScanfold(string folder)
    {
      WriteValue(SettingSection, ScanFolderKey, folder);
    }

    /// <summary>This PC's device name, "" when unset (the engine then uses the host name).</summary>
    public string GetLocalDeviceName()
    {
      return ReadValue(SettingSection, LocalDeviceNameKey);
    }

    public void SetLocalDeviceName(string name)
    {
      WriteValue(SettingSection, LocalDeviceNameKey, name);
    }

    /// <summary>The user's display name (plain text), "" when none is stored.</summary>
    public string GetDisplayName()
    {
      return ReadValue(SettingSection, DisplayNameKey);
    }

    public void SetDisplayName(string name)
    {
      WriteValue(SettingSection, DisplayNameKey, name);
    }

    /// <summary>The hotspot password; "" means it is derived from the SSID.</summary>
    public string GetHotspotPwd()
    {
      return ReadValue(SettingSection, HotspotPwdKey);
    }

    public void SetHotspotPwd(string pwd)
    {
      WriteValue(SettingSection, HotspotPwdKey, pwd);
    }

    /// <summary>The UI language flag such as "en-us"; the current UI culture's name when unset.</summary>
    public string GetLanguageFlag()
    {
      return NotEmpty(ReadValue(SettingSection, LanguageFlagKey), CultureInfo.CurrentUICulture.Name.ToLowerInvariant());
    }

    /// <summary>True when the joiner pins a static address on the hotspot's subnet.</summary>
    public bool IsStaticIP()
    {
      return IsTrue(ReadValue(SettingSection, StaticIpKey));
    }

    /// <summary>
    /// True in asymmetric mode: logins are granted at once, members are not told about each other
    /// and logouts are not passed on.
    /// </summary>
    public bool IsAsymmetricMode()
    {
      return IsTrue(ReadValue(SettingSection, AsymmetricModeKey));
    }

    /// <summary>"Yes" when the user asked not to be warned again before the hotspot is turned off.</summary>
    public string GetNoRemindTurnoffHotspotWarn()
    {
      return ReadValue(SettingSection, NoRemindTurnoffHotspotKey);
    }

    /// <summary>"Yes" when the user asked not to be warned again before the window closes.</summary>
    public string GetNoRemindCloseWindowWarn()
    {
      return ReadValue(SettingSection, NoRemindCloseWindowKey);
    }

    /// <summary>"Yes" or "No": do not warn again that turning the hotspot off stops internet sharing.</summary>
    public void SetNoRemindTurnoffHotspotWarn(string value)
    {
      WriteValue(SettingSection, NoRemindTurnoffHotspotKey, value);
    }

    /// <summary>"Yes" or "No": do not warn again when the window closes.</summary>
    public void SetNoRemindCloseWindowWarn(string value)
    {
      WriteValue(SettingSection, NoRemindCloseWindowKey, value);
    }

    private static string NotEmpty(string value, string def)
    {
      return string.IsNullOrEmpty(value) ? def : value;
    }

    private static bool IsTrue(string value)
    {
      value = (value ?? "").Trim();
      return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase)
        || value.Equals("yes", StringComparison.OrdinalIgnoreCase);
    }
  }
}
