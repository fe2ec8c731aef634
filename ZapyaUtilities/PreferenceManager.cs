namespace ZapyaUtilities.PreferenceManager
{
  /// <summary>
  /// The local user's preferences, kept with the program's settings (IniFile): the user name is
  /// the same setting as IniFile's display name, the hotspot password the same as its hotspot
  /// password. Each setter writes at once.
  /// </summary>
  public static class PreferenceManager
  {
    /// <summary>Stores the user's plain (not encoded) name.</summary>
    public static void SetLocalUserName(string name)
    {
      IniFile.Instance.SetDisplayName(name);
    }

    public static void SetHotspotPass(string pass)
    {
      IniFile.Instance.SetHotspotPwd(pass);
    }

    /// <summary>The stored hotspot password, "" when none (derived from the SSID).</summary>
    public static string GetHotspotPass()
    {
      return IniFile.Instance.GetHotspotPwd();
    }
  }
}
