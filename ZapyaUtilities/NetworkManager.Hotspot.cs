using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using NativeWifi;
using loggers;

namespace ZapyaUtilities
{
  /// <summary>This PC's hotspot, the hotspot scan, and joining a scanned hotspot's group.</summary>
  public partial class NetworkManager
  {
    /// <summary>The static-IP subnet a hotspot advertises: 192.168.137.x, the hosted-network default.</summary>
    public const int HotspotStaticIpSubnet = 137;

    /// <summary>The pause between two hotspot scan rounds.</summary>
    private const int HotspotScanIntervalMs = 3000;

    private const string PasswordAlphabet = "abcdefghijkmnpqrstuvwxyz23456789";

    private readonly object hotspotSync = new object();
    private Wlan.WlanAvailableNetwork[] scannedHotspots = new Wlan.WlanAvailableNetwork[0];
    private CancellationTokenSource hotspotScanCancel;

    /// <summary>This PC's hotspot SSID: its display name, the static-IP subnet and the group's TCP port.</summary>
    public string GenerateHotspotSSID()
    {
      string name = IniFile.Instance.GetDisplayName();
      if (string.IsNullOrEmpty(name))
        name = Dns.GetHostName();
      return SSIDTranslator.GenerateSsid(name, HotspotStaticIpSubnet, IniFile.Instance.GetTcpPort());
    }

    /// <summary>A 10-character WPA key derived from the SSID, the same on every PC.</summary>
    public string GeneratePasswordFromSsid(string ssid)
    {
      byte[] hash;
      using (SHA256 sha = SHA256.Create())
        hash = sha.ComputeHash(Encoding.UTF8.GetBytes("hotspot-key:" + ssid));
      StringBuilder key = new StringBuilder();
      for (int i = 0; i < 10; i++)
        key.Append(PasswordAlphabet[hash[i] % PasswordAlphabet.Length]);
      return key.ToString();
    }

    /// <summary>Hosts this PC's hotspot; returns a StartHotSpotResult code.</summary>
    public int StartHotspot()
    {
      string ssid = GenerateHotspotSSID();
      string key = IniFile.Instance.GetHotspotPwd();
      if (key == "")
        key = GeneratePasswordFromSsid(ssid);
      WifiHostStatus status = VirtualWifi.Adapter.StartHostedNetwork(ssid, key);
      loger.Instance.Info("start hotspot " + ssid + ": " + status);
      switch (status)
      {
        case WifiHostStatus.Started: return (int)StartHotSpotResult.Normal;
        case WifiHostStatus.Busy: return (int)StartHotSpotResult.Timeout;
        case WifiHostStatus.NoAdapter: return (int)StartHotSpotResult.NoWifiNetCard;
        case WifiHostStatus.SsidInUse: return (int)StartHotSpotResult.Somebody;
        default: return (int)StartHotSpotResult.DriverFailed;
      }
    }

    /// <summary>Stops hosting; 0 when done.</summary>
    public int StopHotspotSync()
    {
      DmNiEventManager.Instance.CloseHotspotDetect();
      VirtualWifi.Adapter.StopHostedNetwork();
      loger.Instance.Info("hotspot stopped");
      return 0;
    }

    /// <summary>Tears down the hosted group: the hotspot goes down.</summary>
    public void StopHotSpotGroupSync()
    {
      StopHotspotSync();
    }

    public void StopHotSpotGroupAsync()
    {
      ThreadPool.QueueUserWorkItem(_ => StopHotSpotGroupSync());
    }

    /// <summary>Scans for hotspots until StopHotspotsScan, calling onDone after each round.</summary>
    public void StartHotspotsScan(Action onDone)
    {
      CancellationTokenSource cts = new CancellationTokenSource();
      CancellationTokenSource old;
      lock (hotspotSync)
      {
        old = hotspotScanCancel;
        hotspotScanCancel = cts;
      }
      if (old != null)
        old.Cancel();
      Thread t = new Thread(() =>
      {
        while (!cts.IsCancellationRequested)
        {
          try
          {
            ScanHotspotsOnce();
            if (!cts.IsCancellationRequested)
              onDone();
          }
          catch (Exception e)
          {
            loger.Instance.Error("hotspot scan: " + e.Message);
          }
          cts.Token.WaitHandle.WaitOne(HotspotScanIntervalMs);
        }
      }) { IsBackground = true, Name = "HotspotScan" };
      t.Start();
    }

    public void StopHotspotsScan()
    {
      CancellationTokenSource old;
      lock (hotspotSync)
      {
        old = hotspotScanCancel;
        hotspotScanCancel = null;
      }
      if (old != null)
        old.Cancel();
    }

    /// <summary>The SSIDs the last scan saw.</summary>
    public string[] GetHotspotsScanned()
    {
      lock (hotspotSync)
        return Array.ConvertAll(scannedHotspots, n => n.ssid);
    }

    /// <summary>The scanned entry for ssid (scanning again when the last scan lacks it); an empty entry when unseen.</summary>
    public Wlan.WlanAvailableNetwork GetHotspotStruct(string ssid)
    {
      Wlan.WlanAvailableNetwork found = FindScanned(ssid);
      if (found.ssid != null)
        return found;
      ScanHotspotsOnce();
      return FindScanned(ssid);
    }

    /// <summary>
    /// One-click repair: drops a hosted network this program left behind, renews the address and
    /// takes the adapter back to the network saved in the recovery point.
    /// </summary>
    public void AutoRepair()
    {
      loger.Instance.Info("auto repair");
      WifiAdapter adapter = VirtualWifi.Adapter;
      if (!adapter.Present)
      {
        loger.Instance.Warn("auto repair: no Wi-Fi adapter");
        return;
      }
      StopHotspotSync();
      adapter.RenewAddress();
      RecoveryPoint.Instance.RecoverConnectionStatusSync();
    }

    /// <summary>Sends the login to the host of the joined hotspot, found at its gateway.</summary>
    public void JoinGroup(int subnet, int port)
    {
      string gateway = VirtualWifi.Adapter.Gateway;
      if (gateway == null)
      {
        loger.Instance.Error("join group: no gateway on the Wi-Fi adapter");
        return;
      }
      loger.Instance.Info("join group at " + gateway + ":" + port);
      JoinWlanGroup(IPAddress.Parse(gateway), port);
    }

    private void ScanHotspotsOnce()
    {
      Wlan.WlanAvailableNetwork[] seen = VirtualWifi.Adapter.Scan();
      lock (hotspotSync)
        scannedHotspots = seen;
    }

    private Wlan.WlanAvailableNetwork FindScanned(string ssid)
    {
      lock (hotspotSync)
        return Array.Find(scannedHotspots, n => n.ssid == ssid);
    }
  }
}
