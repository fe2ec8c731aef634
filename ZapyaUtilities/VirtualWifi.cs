using NativeWifi;
using loggers;

namespace ZapyaUtilities
{
  /// <summary>Wi-Fi client control through the machine's Wi-Fi adapter.</summary>
  public static class VirtualWifi
  {
    public enum ConnectResult
    {
      COMPLETED,
      KEY_MISMATCH,
      NETWORK_NOT_FOUND,
      NO_ADAPTER,
      FAILED,
    }

    private static readonly object adapterLock = new object();
    private static WifiAdapter adapter;

    /// <summary>
    /// The Wi-Fi adapter, its presence taken from the settings. Tests may put their own in.
    /// </summary>
    internal static WifiAdapter Adapter
    {
      get
      {
        lock (adapterLock)
        {
          if (adapter == null)
            adapter = new WifiAdapter(WifiAdapter.DefaultAirFile);
          adapter.Present = IniFile.Instance.IsWifiAdapterPresent();
          return adapter;
        }
      }
      set
      {
        lock (adapterLock)
          adapter = value;
      }
    }

    /// <summary>The SSID the adapter is joined to, or "".</summary>
    public static string GetConnectedHotspot()
    {
      return Adapter.ConnectedSsid ?? "";
    }

    /// <summary>Joins net; key is null for open networks (or to use a saved key).</summary>
    public static ConnectResult ConnectToWifi(Wlan.WlanAvailableNetwork net, string key)
    {
      WifiConnectStatus status = Adapter.Connect(net.ssid, key);
      loger.Instance.Info("connect to " + net.ssid + ": " + status);
      switch (status)
      {
        case WifiConnectStatus.Connected: return ConnectResult.COMPLETED;
        case WifiConnectStatus.KeyMismatch: return ConnectResult.KEY_MISMATCH;
        case WifiConnectStatus.NotFound: return ConnectResult.NETWORK_NOT_FOUND;
        case WifiConnectStatus.NoAdapter: return ConnectResult.NO_ADAPTER;
        default: return ConnectResult.FAILED;
      }
    }

    /// <summary>Pins the WLAN address; false when the adapter does not take it.</summary>
    public static bool SetStaticIpToWlan(string ip)
    {
      return Adapter.SetStaticAddress(ip);
    }
  }
}
