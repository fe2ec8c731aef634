using loggers;

namespace ZapyaUtilities
{
  /// <summary>Saves the Wi-Fi connection the PC has and brings it back after joining a hotspot.</summary>
  public class RecoveryPoint
  {
    private static readonly RecoveryPoint instance = new RecoveryPoint();
    private readonly object sync = new object();
    private string savedSsid;
    private string zapyaAp;

    public static RecoveryPoint Instance
    {
      get { return instance; }
    }

    /// <summary>Records the network the adapter is on now, unless it is a hotspot this program joined.</summary>
    public void SaveConnectionStatus()
    {
      string current = VirtualWifi.GetConnectedHotspot();
      lock (sync)
      {
        if (current != "" && current == zapyaAp)
          return;
        savedSsid = current;
      }
      loger.Instance.Info("recovery point saved: '" + current + "'");
    }

    /// <summary>Remembers the hotspot that was joined, so recovery leaves it.</summary>
    public void SaveZapyaAp(string ssid)
    {
      lock (sync)
        zapyaAp = ssid;
    }

    /// <summary>Leaves a joined hotspot and rejoins the network saved before it.</summary>
    public void RecoverConnectionStatusSync()
    {
      NativeWifi.WifiAdapter adapter = VirtualWifi.Adapter;
      string saved, ap;
      lock (sync)
      {
        saved = savedSsid ?? "";
        ap = zapyaAp;
        zapyaAp = null;
      }
      string current = adapter.ConnectedSsid ?? "";
      if (ap != null)
        adapter.DeleteProfile(ap);
      if (current == saved)
        return;
      adapter.Disconnect();
      if (saved != "")
      {
        NativeWifi.WifiConnectStatus status = adapter.Connect(saved, null);
        loger.Instance.Info("recover connection to '" + saved + "': " + status);
      }
    }
  }
}
