/*
 * Polls the adapters every two seconds on a timer and turns changes into OnDmNiEvent calls. Open
 * takes a baseline, so only later changes raise events. Each Poll compares fresh Wi-Fi and
 * Ethernet status with the last values seen, under sync, and reports a lost hosted network once by
 * turning hotspot detection off in the same step. Close stops the timer and remembers whether the
 * hosted network was running, which IsNeedRepairWhenResume checks later. Handlers run on the
 * timer's thread, outside the lock.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using loggers;

namespace ZapyaUtilities
{
  /// <summary>The kind of network-interface event.</summary>
  public enum DmNiType
  {
    WIFI,
    ETHERNET,
    HOTSPOT_START_FAILED,
    DM_NI_Wifi_To_Eth,
    DM_NI_Blue_Connection,
  }

  /// <summary>
  /// An adapter's status. CONNECTED is the same value as DM_NIC_ENABLED (the callers use both names
  /// for "usable").
  /// </summary>
  public enum DmNiStatus
  {
    DM_NIC_ENABLED = 0,
    CONNECTED = DM_NIC_ENABLED,
    DM_NIC_DISABLED = 1,
    DM_NOT_VISIBLE = 2,
    ENGINE_QUIT = 3,
  }

  /// <summary>
  /// Watches the Wi-Fi adapter and the machine's Ethernet interfaces, and the hosted network once
  /// hotspot detection is on; raises OnDmNiEvent when something changes.
  /// </summary>
  public class DmNiEventManager
  {
    public delegate void DmNiEventDelegate(DmNiType type, DmNiStatus status, object var);

    /// <summary>How often the adapters are polled.</summary>
    private const int PollIntervalMs = 2000;

    private static readonly DmNiEventManager instance = new DmNiEventManager();
    private readonly object sync = new object();
    private Timer timer;
    private DmNiStatus lastWifi;
    private DmNiStatus lastEthernet;
    private bool detectHotspot;
    private bool hostingAtClose;

    public event DmNiEventDelegate OnDmNiEvent;

    public static DmNiEventManager Instance
    {
      get { return instance; }
    }

    public DmNiStatus WifiStatus
    {
      // Wi-Fi status comes only from whether the adapter is present, so it is never
      // DM_NOT_VISIBLE.
      get { return VirtualWifi.Adapter.Present ? DmNiStatus.DM_NIC_ENABLED : DmNiStatus.DM_NIC_DISABLED; }
    }

    public DmNiStatus EthernetStatus
    {
      get
      {
        // Any Ethernet-type interface that is up with a non-loopback IPv4 address gives enabled;
        // Ethernet interfaces without one give disabled; none at all gives not visible. If
        // enumeration fails, the answer rests on what was seen before the error.
        bool seen = false;
        try
        {
          foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
          {
            if (ni.NetworkInterfaceType != NetworkInterfaceType.Ethernet && ni.NetworkInterfaceType != NetworkInterfaceType.GigabitEthernet
              && ni.NetworkInterfaceType != NetworkInterfaceType.FastEthernetT && ni.NetworkInterfaceType != NetworkInterfaceType.FastEthernetFx)
              continue;
            seen = true;
            if (ni.OperationalStatus != OperationalStatus.Up)
              continue;
            foreach (UnicastIPAddressInformation a in ni.GetIPProperties().UnicastAddresses)
              if (a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address))
                return DmNiStatus.DM_NIC_ENABLED;
          }
        }
        catch (NetworkInformationException e)
        {
          loger.Instance.Error("ethernet status: " + e.Message);
        }
        return seen ? DmNiStatus.DM_NIC_DISABLED : DmNiStatus.DM_NOT_VISIBLE;
      }
    }

    /// <summary>Starts watching the adapters.</summary>
    public void Open()
    {
      lock (sync)
      {
        // The baseline is retaken on every Open, so changes made while closed raise no events.
        lastWifi = WifiStatus;
        lastEthernet = EthernetStatus;
        if (timer == null)
          timer = new Timer(Poll, null, PollIntervalMs, PollIntervalMs);
      }
    }

    /// <summary>Stops watching, hotspot detection included.</summary>
    public void Close()
    {
      lock (sync)
      {
        // Taken before the timer stops, for IsNeedRepairWhenResume.
        hostingAtClose = VirtualWifi.Adapter.IsHosting;
        detectHotspot = false;
        if (timer != null)
        {
          // Timer.Dispose does not wait for a callback that is already running, so one last Poll
          // may still finish after Close.
          timer.Dispose();
          timer = null;
        }
      }
    }

    /// <summary>Starts watching the hosted network: its loss raises (HOTSPOT_START_FAILED, ENGINE_QUIT).</summary>
    public void OpenHotspotDetect()
    {
      lock (sync)
        detectHotspot = true;
    }

    internal void CloseHotspotDetect()
    {
      lock (sync)
        detectHotspot = false;
    }

    /// <summary>True when the hotspot that ran at suspend is gone on resume.</summary>
    public bool IsNeedRepairWhenResume()
    {
      lock (sync)
        return hostingAtClose && !VirtualWifi.Adapter.IsHosting;
    }

    private void Poll(object state)
    {
      try
      {
        DmNiStatus wifi = WifiStatus;
        DmNiStatus eth = EthernetStatus;
        bool hotspotLost;
        bool wifiChanged, ethChanged;
        lock (sync)
        {
          wifiChanged = wifi != lastWifi;
          ethChanged = eth != lastEthernet;
          lastWifi = wifi;
          lastEthernet = eth;
          // Once loss is seen, detection goes off in the same locked step, so the event is raised
          // once until OpenHotspotDetect is called again.
          hotspotLost = detectHotspot && !VirtualWifi.Adapter.IsHosting;
          if (hotspotLost)
            detectHotspot = false;
        }
        // Events are raised outside the lock, so a handler can call back into this class
        // (OpenHotspotDetect, Close) without blocking on sync.
        if (wifiChanged)
          Raise(DmNiType.WIFI, wifi);
        if (ethChanged)
          Raise(DmNiType.ETHERNET, eth);
        if (hotspotLost)
          Raise(DmNiType.HOTSPOT_START_FAILED, DmNiStatus.ENGINE_QUIT);
      }
      catch (Exception e)
      {
        // Errors are logged and swallowed so the timer keeps polling.
        loger.Instance.Error("ni poll: " + e.Message);
      }
    }

    private void Raise(DmNiType type, DmNiStatus status)
    {
      loger.Instance.Info("ni event " + type + " " + status);
      DmNiEventDelegate handler = OnDmNiEvent;
      if (handler != null)
        handler(type, status, null);
    }
  }
}
