namespace ZapyaUtilities
{
  /// <summary>
  /// Result codes of NetworkManager.StartHotspot; the engine makes 2, 5 and 6 itself.
  /// </summary>
  public enum StartHotSpotResult
  {
    Normal = 0,
    Timeout = 1,
    /// <summary>The adapter refused to host the network.</summary>
    DriverFailed = 7,
    /// <summary>No Wi-Fi adapter is present or enabled.</summary>
    NoWifiNetCard = 8,
    /// <summary>Someone else already hosts a network under this SSID.</summary>
    Somebody = 9,
  }
}
