namespace ZapyaUtilities
{
  /// <summary>
  /// Result codes of starting the hotspot. NetworkManager.StartHotspot returns Normal, Timeout,
  /// DriverFailed, NoWifiNetCard or Somebody; the engine makes Error, ServiceNotStarted and
  /// OpponentRunning itself.
  /// </summary>
  public enum StartHotSpotResult
  {
    Normal = 0,
    Timeout = 1,
    Error = 2,
    ServiceNotStarted = 5,
    OpponentRunning = 6,
    /// <summary>The adapter refused to host the network.</summary>
    DriverFailed = 7,
    /// <summary>No Wi-Fi adapter is present or enabled.</summary>
    NoWifiNetCard = 8,
    /// <summary>Someone else already hosts a network under this SSID.</summary>
    Somebody = 9,
  }
}
