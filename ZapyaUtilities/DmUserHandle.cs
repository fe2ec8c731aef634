using System;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace ZapyaUtilities
{
  /// <summary>
  /// A group member: a remote user, the group's host, or this PC's own identity on one interface.
  /// On the wire it is a JSON object:
  /// {"handle":"&lt;6.2 encoded name&gt;","ipaddr":"192.168.43.2","imgIndex":0,"imei":"&lt;device id&gt;"}
  /// plus "platform" in the full form. Heartbeat and logout "commandContent", the entries of a
  /// login response's "userList" and the whole login request all have this shape.
  /// </summary>
  public class DmUserHandle
  {
    /// <summary>
    /// What a member is. Two names of one value where the callers use both for one thing:
    /// NORMAL_USER = MEMBER_TYPE_USER (an ordinary member), HOTSPOT = MEMBER_TYPE_HOTSPOT (the
    /// host of a hotspot group), LOCAL_USER = MEMBER_TYPE_LAN (the host of a LAN group).
    /// </summary>
    public enum MEMBER_TYPE
    {
      MEMBER_TYPE_USER = 0,
      NORMAL_USER = MEMBER_TYPE_USER,
      MEMBER_TYPE_HOTSPOT = 1,
      HOTSPOT = MEMBER_TYPE_HOTSPOT,
      MEMBER_TYPE_LAN = 2,
      LOCAL_USER = MEMBER_TYPE_LAN,
      INVITED_USER = 3,
    }

    public enum MEMBER_ROLE
    {
      MEMBER_ROLE_USER = 0,
      MEMBER_ROLE_HOST = 1,
    }

    private const int DefaultMaxConnInactiveCount = 4;

    private int connInactiveCount;

    public string IpAddr { get; private set; }

    /// <summary>The avatar index the peer chose.</summary>
    public int ImgIndex { get; private set; }

    public DmUserProfile UserProfile { get; private set; }

    public MEMBER_TYPE Type { get; set; }

    public MEMBER_ROLE Role { get; set; }

    /// <summary>Heartbeat ticks missed in a row.</summary>
    public int ConnInactiveCount
    {
      get { return Volatile.Read(ref connInactiveCount); }
    }

    /// <summary>Missed ticks tolerated before the member is dropped.</summary>
    public int MaxConnInactiveCount { get; set; }

    /// <summary>The plain display name.</summary>
    public string DecodedName
    {
      get { return UserProfile.DisplayName; }
    }

    /// <summary>Reads a member from its JSON object (see the class summary).</summary>
    public DmUserHandle(JObject json)
    {
      string ip = (string)json["ipaddr"];
      if (string.IsNullOrEmpty(ip))
        throw new FormatException("user object without ipaddr");
      IpAddr = ip;
      ImgIndex = json["imgIndex"] != null ? (int)json["imgIndex"] : 0;
      UserProfile = new DmUserProfile();
      UserProfile.DisplayName = Utilities.DecodeFrom62((string)json["handle"] ?? "");
      UserProfile.Imei = (string)json["imei"] ?? "";
      UserProfile.ZapyaPlatform = (string)json["platform"] ?? "";
      MaxConnInactiveCount = DefaultMaxConnInactiveCount;
    }

    /// <summary>This PC's own identity, as seen on the interface with address ipAddr.</summary>
    internal DmUserHandle(DmUserProfile profile, string ipAddr, MEMBER_TYPE type)
    {
      UserProfile = profile;
      IpAddr = ipAddr;
      Type = type;
      MaxConnInactiveCount = DefaultMaxConnInactiveCount;
    }

    /// <summary>
    /// The JSON object text the constructor reads back. brief = true writes the short form of
    /// heartbeats and logouts (handle, ipaddr, imgIndex, imei); false adds the platform.
    /// </summary>
    public string ConvertToJsonString(bool brief)
    {
      JObject jo = new JObject();
      jo.Add("handle", Utilities.EncodeTo62(UserProfile.DisplayName ?? ""));
      jo.Add("ipaddr", IpAddr);
      jo.Add("imgIndex", ImgIndex);
      jo.Add("imei", UserProfile.Imei ?? "");
      if (!brief)
        jo.Add("platform", UserProfile.ZapyaPlatform ?? "");
      return jo.ToString(Newtonsoft.Json.Formatting.None);
    }

    public void ResetConnInactiveCount()
    {
      Interlocked.Exchange(ref connInactiveCount, 0);
    }

    /// <summary>One more missed heartbeat tick.</summary>
    internal void IncreaseConnInactiveCount()
    {
      Interlocked.Increment(ref connInactiveCount);
    }

    /// <summary>
    /// The same member: same address and same device id (or, when either side has no device id,
    /// the same name).
    /// </summary>
    public override bool Equals(object obj)
    {
      DmUserHandle other = obj as DmUserHandle;
      if (other == null)
        return false;
      if (ReferenceEquals(this, other))
        return true;
      if (!string.Equals(IpAddr, other.IpAddr, StringComparison.Ordinal))
        return false;
      string a = UserProfile.Imei ?? "";
      string b = other.UserProfile.Imei ?? "";
      if (a != "" && b != "")
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
      return string.Equals(UserProfile.DisplayName, other.UserProfile.DisplayName, StringComparison.Ordinal);
    }

    public override int GetHashCode()
    {
      return (IpAddr ?? "").GetHashCode();
    }

    public override string ToString()
    {
      return DecodedName + "/" + IpAddr;
    }
  }
}
