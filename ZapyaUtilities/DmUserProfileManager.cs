using System;
using System.Net;

namespace ZapyaUtilities
{
  /// <summary>Keeps this PC's own profile, built from the settings.</summary>
  public class DmUserProfileManager
  {
    private static readonly Lazy<DmUserProfileManager> instance = new Lazy<DmUserProfileManager>(() => new DmUserProfileManager());
    private readonly object meLock = new object();
    private DmUserProfile me;

    public static DmUserProfileManager Instance
    {
      get { return instance.Value; }
    }

    private DmUserProfileManager()
    {
    }

    /// <summary>
    /// This PC's profile: the stored display name (else the device name, else the host name), the
    /// device id, and "PC" as platform. The same object is returned every time, its name read
    /// again from the settings, so a name changed there is what the group sees next.
    /// </summary>
    public DmUserProfile GetMe()
    {
      lock (meLock)
      {
        if (me == null)
        {
          DmUserProfile p = new DmUserProfile();
          p.Imei = Utilities.GetImei();
          p.ZapyaPlatform = "PC";
          me = p;
        }
        string name = IniFile.Instance.GetDisplayName();
        if (name == "")
          name = IniFile.Instance.GetLocalDeviceName();
        if (name == "")
          name = Dns.GetHostName();
        me.DisplayName = name;
        return me;
      }
    }
  }
}
