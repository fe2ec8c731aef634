using System.Collections.Generic;

namespace ZapyaUtilities
{
  /// <summary>An entry of the browse list: a scanned hotspot or a PC found on the WLAN.</summary>
  public class DmScannedUser
  {
    public enum UserType
    {
      /// <summary>A scanned hotspot.</summary>
      INVITING,
      /// <summary>A WLAN user in no group.</summary>
      FREE,
      /// <summary>A WLAN user that leads a group.</summary>
      LEADER,
      /// <summary>A WLAN user in someone's group.</summary>
      MEMBER,
    }

    public string Name { get; set; }
    public string Ssid { get; set; }
    public string Imei { get; set; }
    public UserType Type { get; set; }
    public ZSsidInfo ZssidInfo { get; set; }
    public DmWlanUser WlanUser { get; set; }
    public List<DmScannedUser> Members { get; set; }
  }
}
