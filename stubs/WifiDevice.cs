// Stand-in for the Wi-Fi adapter and the Windows WLAN API (wlanapi.dll, reached through the
// NativeWifi wrapper), which these machines lack. One WifiAdapter plays one adapter: it can host a
// network (SSID and key) and see and join the networks that other adapters on this machine host.
// The hosted networks ("the air") are kept in one small shared file under the temp folder, so
// several processes see each other. Addresses are all on 127.0.0.1: the adapter's own address while
// it is associated, and the gateway of a joined network. Present says whether the adapter exists
// and is enabled.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace NativeWifi
{
  public static class Wlan
  {
    /// <summary>One network seen by a scan.</summary>
    public struct WlanAvailableNetwork
    {
      /// <summary>The network's SSID; null for an empty entry.</summary>
      public string ssid;
      public bool securityEnabled;
    }
  }

  public enum WifiHostStatus
  {
    Started,
    NoAdapter,
    SsidInUse,
    Busy,
  }

  public enum WifiConnectStatus
  {
    Connected,
    KeyMismatch,
    NotFound,
    NoAdapter,
  }

  public class WifiAdapter
  {
    /// <summary>The address every adapter and hosted network has on this machine.</summary>
    private const string LoopbackAddress = "127.0.0.1";

    private const int LockTimeoutMs = 5000;

    private readonly object sync = new object();
    private readonly Dictionary<string, string> profiles = new Dictionary<string, string>();
    private readonly string id;
    private readonly string airFile;
    private volatile bool present = true;
    private string hostedSsid;
    private string connectedSsid;
    private string staticAddress;

    /// <summary>The shared file under the temp folder that all adapters on this machine use.</summary>
    public static string DefaultAirFile
    {
      get { return Path.Combine(Path.GetTempPath(), "wifi-standin-air.txt"); }
    }

    public WifiAdapter(string airFile)
    {
      this.airFile = airFile;
      id = Process.GetCurrentProcess().Id + ":" + Guid.NewGuid().ToString("N");
    }

    /// <summary>Whether the adapter is present and enabled. Turning it off drops every link.</summary>
    public bool Present
    {
      get { return present; }
      set
      {
        bool wasOn = present;
        present = value;
        if (wasOn && !value)
        {
          StopHostedNetwork();
          Disconnect();
        }
      }
    }

    /// <summary>True while the hosted network is still in the air.</summary>
    public bool IsHosting
    {
      get
      {
        string ssid;
        lock (sync)
          ssid = Present ? hostedSsid : null;
        if (ssid == null)
          return false;
        Entry e;
        return TryFind(ssid, out e) && e.Owner == id;
      }
    }

    /// <summary>The SSID of the joined network, or null.</summary>
    public string ConnectedSsid
    {
      get { lock (sync) return Present ? connectedSsid : null; }
    }

    /// <summary>The adapter's own address while it is associated (joined or hosting), else null.</summary>
    public string Address
    {
      get
      {
        lock (sync)
        {
          if (!Present || (connectedSsid == null && hostedSsid == null))
            return null;
          return staticAddress ?? LoopbackAddress;
        }
      }
    }

    /// <summary>The gateway of the joined network, or null.</summary>
    public string Gateway
    {
      get
      {
        string ssid = ConnectedSsid;
        Entry e;
        if (ssid == null || !TryFind(ssid, out e))
          return null;
        return e.Gateway;
      }
    }

    public WifiHostStatus StartHostedNetwork(string ssid, string key)
    {
      if (!Present)
        return WifiHostStatus.NoAdapter;
      WifiHostStatus status = WifiHostStatus.Busy;
      bool done = Update(list =>
      {
        list.RemoveAll(e => e.Owner == id);
        if (list.Exists(e => e.Ssid == ssid))
        {
          status = WifiHostStatus.SsidInUse;
          return;
        }
        list.Add(new Entry { Ssid = ssid, Key = key ?? "", Owner = id, Gateway = LoopbackAddress });
        status = WifiHostStatus.Started;
      });
      if (!done)
        return WifiHostStatus.Busy;
      lock (sync)
        hostedSsid = status == WifiHostStatus.Started ? ssid : null;
      return status;
    }

    public void StopHostedNetwork()
    {
      lock (sync)
        hostedSsid = null;
      Update(list => list.RemoveAll(e => e.Owner == id));
    }

    /// <summary>The networks other adapters host, as a scan sees them.</summary>
    public Wlan.WlanAvailableNetwork[] Scan()
    {
      List<Wlan.WlanAvailableNetwork> seen = new List<Wlan.WlanAvailableNetwork>();
      if (!Present)
        return seen.ToArray();
      foreach (Entry e in Read())
      {
        if (e.Owner == id)
          continue;
        seen.Add(new Wlan.WlanAvailableNetwork { ssid = e.Ssid, securityEnabled = e.Key.Length > 0 });
      }
      return seen.ToArray();
    }

    /// <summary>
    /// Joins a network. A null key uses the key saved when this adapter last joined that SSID.
    /// The key is saved as a profile once the join succeeds.
    /// </summary>
    public WifiConnectStatus Connect(string ssid, string key)
    {
      if (!Present)
        return WifiConnectStatus.NoAdapter;
      Entry e;
      if (ssid == null || !TryFind(ssid, out e) || e.Owner == id)
        return WifiConnectStatus.NotFound;
      lock (sync)
      {
        if (key == null)
          profiles.TryGetValue(ssid, out key);
        if (e.Key.Length > 0 && key != e.Key)
          return WifiConnectStatus.KeyMismatch;
        connectedSsid = ssid;
        staticAddress = null;
        profiles[ssid] = key ?? "";
      }
      return WifiConnectStatus.Connected;
    }

    public void Disconnect()
    {
      lock (sync)
      {
        connectedSsid = null;
        staticAddress = null;
      }
    }

    public void DeleteProfile(string ssid)
    {
      lock (sync)
        profiles.Remove(ssid);
    }

    /// <summary>Renews the lease: a joined network that has left the air drops the link.</summary>
    public void RenewAddress()
    {
      string ssid = ConnectedSsid;
      Entry e;
      if (ssid != null && !TryFind(ssid, out e))
        Disconnect();
    }

    /// <summary>Pins the address. Only addresses this loopback-only device can carry are taken.</summary>
    public bool SetStaticAddress(string ip)
    {
      if (ip == null || !ip.StartsWith("127."))
        return false;
      lock (sync)
      {
        if (!Present || connectedSsid == null)
          return false;
        staticAddress = ip;
        return true;
      }
    }

    private class Entry
    {
      public string Ssid;
      public string Key;
      public string Owner;
      public string Gateway;
    }

    private bool TryFind(string ssid, out Entry found)
    {
      found = Read().Find(e => e.Ssid == ssid);
      return found != null;
    }

    private List<Entry> Read()
    {
      List<Entry> list = null;
      Update(l => list = l, false);
      return list ?? new List<Entry>();
    }

    /// <summary>Reads the air under an exclusive lock on the file, prunes entries of dead
    /// processes, lets change edit it and writes it back. False when the lock was not had.</summary>
    private bool Update(Action<List<Entry>> change, bool write = true)
    {
      Stopwatch watch = Stopwatch.StartNew();
      while (true)
      {
        try
        {
          using (FileStream fs = new FileStream(airFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
          {
            List<Entry> list = new List<Entry>();
            string text;
            using (StreamReader r = new StreamReader(fs, Encoding.UTF8, false, 4096, true))
              text = r.ReadToEnd();
            foreach (string line in text.Split('\n'))
            {
              string[] f = line.Trim().Split('\t');
              if (f.Length != 4)
                continue;
              Entry e = new Entry
              {
                Ssid = Uri.UnescapeDataString(f[0]),
                Key = Uri.UnescapeDataString(f[1]),
                Owner = f[2],
                Gateway = f[3],
              };
              if (IsAlive(e.Owner))
                list.Add(e);
            }
            change(list);
            if (write)
            {
              StringBuilder sb = new StringBuilder();
              foreach (Entry e in list)
                sb.Append(Uri.EscapeDataString(e.Ssid)).Append('\t').Append(Uri.EscapeDataString(e.Key))
                  .Append('\t').Append(e.Owner).Append('\t').Append(e.Gateway).Append('\n');
              byte[] bytes = Encoding.UTF8.GetBytes(sb.ToString());
              fs.SetLength(0);
              fs.Write(bytes, 0, bytes.Length);
            }
            return true;
          }
        }
        catch (IOException)
        {
          if (watch.ElapsedMilliseconds > LockTimeoutMs)
            return false;
          Thread.Sleep(20);
        }
        catch (UnauthorizedAccessException)
        {
          return false;
        }
      }
    }

    private static bool IsAlive(string owner)
    {
      int colon = owner.IndexOf(':');
      int pid;
      if (colon <= 0 || !int.TryParse(owner.Substring(0, colon), out pid))
        return false;
      if (pid == Process.GetCurrentProcess().Id)
        return true;
      try
      {
        using (Process p = Process.GetProcessById(pid))
          return !p.HasExited;
      }
      catch (ArgumentException)
      {
        return false;
      }
      catch (InvalidOperationException)
      {
        return false;
      }
    }
  }
}
