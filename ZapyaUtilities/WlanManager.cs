/*
 * Lets PCs on the same WLAN find and invite each other over UDP. A background listener thread,
 * bound to the configured WLAN port, answers each WLAN_SCAN with a WLAN_SCAN_REPLY describing this
 * PC. It stores each WLAN_INVITE in InviteMessageManager and raises AcceptWlanInvite. A scan
 * thread repeatedly broadcasts WLAN_SCAN from a throwaway socket, gathers replies for two seconds,
 * drops this PC's own reply and replaces DmWlanUserManager's list. Every packet is one compact
 * UTF-8 JSON object with "op" and, except for scans, "user"; the listener and the current scan's
 * cancellation source share one lock.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using loggers;

namespace ZapyaUtilities
{
  /// <summary>The kinds of WLAN discovery packets.</summary>
  public enum DmOpCode
  {
    WLAN_SCAN = 1,
    WLAN_SCAN_REPLY = 2,
    WLAN_INVITE = 3,
  }

  /// <summary>A PC found on the WLAN, or the host that sent an invite.</summary>
  public class DmWlanUser
  {
    public string Nick { get; set; }
    /// <summary>Dotted IPv4 address.</summary>
    public string Ip { get; set; }
    /// <summary>The group's TCP port.</summary>
    public int Port { get; set; }
    public string Imei { get; set; }
    /// <summary>The IP of the group's host; null or "" for a PC in no group.</summary>
    public string GroupIp { get; set; }
    /// <summary>The port of the PC's WLAN listener, where invites go.</summary>
    public int UdpPort { get; set; }

    /// <summary>
    /// Null strings become "", so a user in no group goes out with groupIp "".
    /// </summary>
    internal JObject ToJson()
    {
      return new JObject
      {
        ["nick"] = Nick ?? "",
        ["ip"] = Ip ?? "",
        ["port"] = Port,
        ["imei"] = Imei ?? "",
        ["groupIp"] = GroupIp ?? "",
        ["udpPort"] = UdpPort,
      };
    }

    /// <summary>The user a packet from sender carries; without an IP it is the sender's.</summary>
    internal static DmWlanUser FromJson(JObject o, IPEndPoint sender)
    {
      string ip = (string)o["ip"];
      return new DmWlanUser
      {
        Nick = (string)o["nick"],
        Ip = string.IsNullOrEmpty(ip) ? sender.Address.ToString() : ip,
        Port = (int?)o["port"] ?? 0,
        Imei = (string)o["imei"],
        GroupIp = (string)o["groupIp"],
        UdpPort = (int?)o["udpPort"] ?? 0,
      };
    }
  }

  /// <summary>The PCs the last WLAN scan found.</summary>
  public class DmWlanUserManager
  {
    private static readonly DmWlanUserManager instance = new DmWlanUserManager();
    private readonly object sync = new object();
    /// <summary>
    /// The list is swapped whole on each scan and GetUsers hands out a copy, so arrays already
    /// returned do not change after later scans.
    /// </summary>
    private List<DmWlanUser> users = new List<DmWlanUser>();

    public static DmWlanUserManager Instance
    {
      get { return instance; }
    }

    public DmWlanUser[] GetUsers()
    {
      lock (sync)
        return users.ToArray();
    }

    internal void Replace(IEnumerable<DmWlanUser> found)
    {
      lock (sync)
        users = new List<DmWlanUser>(found);
    }
  }

  /// <summary>Invites received and not yet dealt with.</summary>
  public class InviteMessageManager
  {
    private static readonly InviteMessageManager instance = new InviteMessageManager();
    /// <summary>
    /// The list is also its own lock.
    /// </summary>
    private readonly List<DmWlanUser> invites = new List<DmWlanUser>();

    public static InviteMessageManager Instance
    {
      get { return instance; }
    }

    internal void Add(DmWlanUser host)
    {
      lock (invites)
        invites.Add(host);
    }

    public void Clear()
    {
      lock (invites)
        invites.Clear();
    }
  }

  public delegate void AcceptWlanInviteEventHandler(object sender, AcceptWlanInviteEventArgs e);

  public class AcceptWlanInviteEventArgs : EventArgs
  {
    public AcceptWlanInviteEventArgs(DmWlanUser host)
    {
      Host = host;
    }

    /// <summary>The PC that sent the invite.</summary>
    public DmWlanUser Host { get; private set; }
  }

  /// <summary>
  /// WLAN discovery over UDP: a listener that answers scans with this PC's DmWlanUser and takes
  /// invites; a scan that broadcasts and collects the answers; invites sent to a found PC.
  /// </summary>
  public class WlanManager
  {
    public enum WlanUserScanResult
    {
      FAILED,
      SUCCESS,
    }

    /// <summary>How long a scan round waits for answers.</summary>
    private const int ScanWindowMs = 2000;

    /// <summary>
    /// Built with null settings, so it uses IniFile.Instance.
    /// </summary>
    private static readonly WlanManager instance = new WlanManager(null);
    private readonly IniFile settings;
    private readonly object sync = new object();
    /// <summary>
    /// Non-null exactly while listening. ListenLoop compares it with its own socket to tell whether
    /// it has been stopped or replaced.
    /// </summary>
    private UdpClient listener;
    /// <summary>
    /// The cancellation source of the scan loop now running, or null.
    /// </summary>
    private CancellationTokenSource scanCancel;

    public event AcceptWlanInviteEventHandler AcceptWlanInvite;

    public static WlanManager Instance
    {
      get { return instance; }
    }

    /// <summary>A manager on other settings (null: the program's), for tests.</summary>
    internal WlanManager(IniFile settings)
    {
      this.settings = settings ?? IniFile.Instance;
    }

    public bool WlanListenerRunning
    {
      get
      {
        lock (sync)
          return listener != null;
      }
    }

    /// <summary>The port the listener is bound to, or 0.</summary>
    private int ListenerPort
    {
      get
      {
        lock (sync)
          return listener == null ? 0 : ((IPEndPoint)listener.Client.LocalEndPoint).Port;
      }
    }

    public void StartWlanListener()
    {
      lock (sync)
      {
        // Starting again while listening does nothing.
        if (listener != null)
          return;
        try
        {
          UdpClient u = new UdpClient(AddressFamily.InterNetwork);
          // If the port is taken, Bind throws, listener stays null and the error is only logged.
          u.Client.Bind(new IPEndPoint(IPAddress.Any, settings.GetWlanUdpPort()));
          u.EnableBroadcast = true;
          listener = u;
          // The thread gets its own socket rather than reading the field, so a later restart
          // cannot hand it a different socket.
          new Thread(() => ListenLoop(u)) { IsBackground = true, Name = "WlanListener" }.Start();
          loger.Instance.Info("wlan listener on udp " + settings.GetWlanUdpPort());
        }
        catch (SocketException e)
        {
          loger.Instance.Error("wlan listener failed: " + e.Message);
        }
      }
    }

    public void StopWlanListener()
    {
      UdpClient u;
      lock (sync)
      {
        // The socket is taken out under the lock and closed outside it. Closing makes the blocked
        // Receive in ListenLoop throw, which ends that thread.
        u = listener;
        listener = null;
      }
      if (u != null)
        u.Close();
    }

    /// <summary>
    /// Broadcasts a scan every round until StopWlanScan; after each round the PCs that answered
    /// are in DmWlanUserManager and onResult gets SUCCESS (someone answered) or FAILED.
    /// </summary>
    public void StartWlanScan(Action<WlanUserScanResult> onResult)
    {
      CancellationTokenSource cts = new CancellationTokenSource();
      CancellationTokenSource old;
      lock (sync)
      {
        // The new source is installed before the old one is cancelled, so only the newest scan
        // loop keeps reporting. A cancelled loop returns without calling onResult.
        old = scanCancel;
        scanCancel = cts;
      }
      if (old != null)
        old.Cancel();
      Thread t = new Thread(() => ScanLoop(cts.Token, onResult)) { IsBackground = true, Name = "WlanScan" };
      t.Start();
    }

    public void StopWlanScan()
    {
      CancellationTokenSource old;
      lock (sync)
      {
        old = scanCancel;
        scanCancel = null;
      }
      if (old != null)
        old.Cancel();
    }

    /// <summary>Sends op (an invite) to the listener of user, carrying this PC as the inviter.</summary>
    public void SendInvitePacket(DmOpCode op, DmWlanUser to)
    {
      try
      {
        // A bad Ip or any send error is caught below and only logged, so callers never see an
        // exception.
        IPAddress ip = IPAddress.Parse(to.Ip);
        // The inviter's Ip is the local address chosen for reaching the target.
        DmWlanUser me = Me(ip);
        // A user whose reply lacked udpPort (0) is sent to the configured WLAN port instead.
        int port = to.UdpPort > 0 ? to.UdpPort : settings.GetWlanUdpPort();
        using (UdpClient u = new UdpClient(AddressFamily.InterNetwork))
        {
          byte[] data = Packet(op, me);
          u.Send(data, data.Length, new IPEndPoint(ip, port));
        }
        loger.Instance.Info("wlan " + op + " sent to " + to.Ip + ":" + port);
      }
      catch (Exception e)
      {
        loger.Instance.Error("send wlan packet: " + e.Message);
      }
    }

    private void ScanLoop(CancellationToken token, Action<WlanUserScanResult> onResult)
    {
      while (!token.IsCancellationRequested)
      {
        // A round that throws is reported as FAILED.
        WlanUserScanResult result = WlanUserScanResult.FAILED;
        try
        {
          result = ScanRound(token);
        }
        catch (Exception e)
        {
          loger.Instance.Error("wlan scan: " + e.Message);
        }
        // A cancel during the round ends the loop without reporting, so a stopped or replaced scan
        // never calls onResult.
        if (token.IsCancellationRequested)
          return;
        if (onResult != null)
          onResult(result);
        // Pauses one second between rounds, but a cancel wakes it at once.
        token.WaitHandle.WaitOne(1000);
      }
    }

    private WlanUserScanResult ScanRound(CancellationToken token)
    {
      Dictionary<string, DmWlanUser> found = new Dictionary<string, DmWlanUser>();
      string myImei = Utilities.GetImei();
      int myPort = settings.GetTcpPort();
      // Port 0 gives an ephemeral socket, and replies come back to it rather than to the
      // listener's port.
      using (UdpClient u = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
      {
        u.EnableBroadcast = true;
        byte[] data = Packet(DmOpCode.WLAN_SCAN, null);
        u.Send(data, data.Length, new IPEndPoint(IPAddress.Parse(settings.GetWlanBroadcastAddress()), settings.GetWlanUdpPort()));
        DateTime end = DateTime.UtcNow.AddMilliseconds(ScanWindowMs);
        while (!token.IsCancellationRequested)
        {
          // Polls in slices of at most 200 ms, so a cancel is noticed within that time. Poll takes
          // microseconds, hence the ×1000. With 1500 ms left it waits 200 ms; with 50 ms left it
          // waits 50 ms.
          int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
          if (left <= 0)
            break;
          if (!u.Client.Poll(Math.Min(left, 200) * 1000, SelectMode.SelectRead))
            continue;
          IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
          byte[] reply;
          try
          {
            reply = u.Receive(ref from);
          }
          catch (SocketException)
          {
            continue; // e.g. a port-unreachable notice for the broadcast
          }
          JObject o;
          // Skips anything that is not JSON, is not a scan reply, or lacks a user object.
          if (!TryParse(reply, out o) || (int?)o["op"] != (int)DmOpCode.WLAN_SCAN_REPLY || !(o["user"] is JObject))
            continue;
          DmWlanUser user = DmWlanUser.FromJson((JObject)o["user"], from);
          // The match needs both IMEI and TCP port, so a second instance on this machine with a
          // different TCP port is still listed.
          if (user.Imei == myImei && user.Port == myPort)
            continue; // this PC's own listener
          // Keyed by address and listener port, so repeated replies from one listener collapse
          // into one entry and the last one wins.
          found[user.Ip + ":" + user.UdpPort] = user;
        }
      }
      // A cancelled round leaves the previous list in place.
      if (token.IsCancellationRequested)
        return WlanUserScanResult.FAILED;
      DmWlanUserManager.Instance.Replace(found.Values);
      // A round in which nobody answered still clears the list before reporting FAILED.
      return found.Count > 0 ? WlanUserScanResult.SUCCESS : WlanUserScanResult.FAILED;
    }

    /// <summary>
    /// Exits on ObjectDisposedException, which follows Close. On a SocketException it exits if this
    /// socket is no longer the listener; otherwise it logs the error and keeps receiving.
    /// </summary>
    private void ListenLoop(UdpClient u)
    {
      while (true)
      {
        IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
        byte[] data;
        try
        {
          data = u.Receive(ref from);
        }
        catch (ObjectDisposedException)
        {
          return;
        }
        catch (SocketException e)
        {
          lock (sync)
            if (listener != u)
              return;
          loger.Instance.Debug("wlan listener: " + e.Message);
          continue;
        }
        try
        {
          // A packet that makes Handle throw is logged and skipped, and the loop goes on.
          Handle(u, from, data);
        }
        catch (Exception e)
        {
          loger.Instance.Error("wlan packet from " + from + ": " + e.Message);
        }
      }
    }

    private void Handle(UdpClient u, IPEndPoint from, byte[] data)
    {
      JObject o;
      if (!TryParse(data, out o))
        return;
      // A missing op reads as 0, which matches no code, so the packet is ignored.
      int op = (int?)o["op"] ?? 0;
      if (op == (int)DmOpCode.WLAN_SCAN)
      {
        // The reply leaves from the listener socket and goes to the sender's endpoint, which is
        // the scanner's ephemeral socket that ScanRound is polling.
        byte[] reply = Packet(DmOpCode.WLAN_SCAN_REPLY, Me(from.Address));
        u.Send(reply, reply.Length, from);
      }
      else if (op == (int)DmOpCode.WLAN_INVITE && o["user"] is JObject)
      {
        DmWlanUser host = DmWlanUser.FromJson((JObject)o["user"], from);
        loger.Instance.Info("wlan invite from " + host.Nick + " " + host.Ip);
        // The invite is stored before the event is raised. The handler is copied first, so an
        // unsubscribe between the check and the call cannot leave it null. The event runs on the
        // listener thread.
        InviteMessageManager.Instance.Add(host);
        AcceptWlanInviteEventHandler handler = AcceptWlanInvite;
        if (handler != null)
          handler(this, new AcceptWlanInviteEventArgs(host));
      }
    }

    /// <summary>This PC as seen from remote.</summary>
    private DmWlanUser Me(IPAddress remote)
    {
      // Uses the local address chosen for the route to remote, so a multi-homed PC gives the
      // address that remote can reach.
      string ip = LocalIpManager.Instance.ChooseLocalIpByRemote(remote.ToString());
      string groupIp = "";
      DmUserHandleManager users = DmUserHandleManager.Instance;
      DmUserHandle host = users.RemoteHost;
      // If this PC has a remote host, that host's address is the group. With no remote host but
      // remote users present, this PC is the host and gives its own ip. Otherwise GroupIp stays
      // "".
      if (host != null)
        groupIp = host.IpAddr;
      else if (users.RemoteUserList.Count > 0)
        groupIp = ip;
      return new DmWlanUser
      {
        Nick = settings.GetDisplayName(),
        Ip = ip,
        Port = settings.GetTcpPort(),
        Imei = Utilities.GetImei(),
        GroupIp = groupIp,
        UdpPort = ListenerPort,
      };
    }

    private static byte[] Packet(DmOpCode op, DmWlanUser user)
    {
      // Produces, for example, {"op":3,"user":{...}}. A scan packet carries no user.
      JObject o = new JObject { ["op"] = (int)op };
      if (user != null)
        o["user"] = user.ToJson();
      return Encoding.UTF8.GetBytes(o.ToString(Formatting.None));
    }

    private static bool TryParse(byte[] data, out JObject o)
    {
      o = null;
      try
      {
        // Text that is not a JSON object throws a JsonException, which gives false.
        o = JObject.Parse(Encoding.UTF8.GetString(data));
        return true;
      }
      catch (JsonException)
      {
        return false;
      }
    }
  }
}
