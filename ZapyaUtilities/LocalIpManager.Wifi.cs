namespace ZapyaUtilities
{
  public partial class LocalIpManager
  {
    /// <summary>The Wi-Fi adapter's current addresses (none while it is not associated).</summary>
    public string[] GetLocalWlanIp()
    {
      string ip = VirtualWifi.Adapter.Address;
      return ip == null ? new string[0] : new[] { ip };
    }

    /// <summary>Renews the Wi-Fi adapter's address.</summary>
    public void FreshLocalIp()
    {
      VirtualWifi.Adapter.RenewAddress();
    }

    /// <summary>This PC's address on its hosted network, or "" while it hosts none.</summary>
    public string GetLocalHotspotIp()
    {
      NativeWifi.WifiAdapter adapter = VirtualWifi.Adapter;
      return adapter.IsHosting ? adapter.Address ?? "" : "";
    }
  }
}
