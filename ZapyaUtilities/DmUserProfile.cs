namespace ZapyaUtilities
{
  /// <summary>A user's profile: name, device id and platform.</summary>
  public class DmUserProfile
  {
    /// <summary>The plain name; DmUserHandle encodes it ("6.2") on the wire.</summary>
    public string DisplayName { get; set; }

    /// <summary>The device id (at least 4 characters for this PC).</summary>
    public string Imei { get; internal set; }

    /// <summary>The peer's platform name without spaces, "" when unknown.</summary>
    public string ZapyaPlatform { get; set; }

    public DmUserProfile()
    {
      DisplayName = "";
      Imei = "";
      ZapyaPlatform = "";
    }
  }
}
