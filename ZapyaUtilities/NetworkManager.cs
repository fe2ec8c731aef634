using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace ZapyaUtilities
{
  /// <summary>
  /// The group's TCP transport. As a host it listens on IniFile.GetTcpPort() and keeps one
  /// connection per client, keyed by the client's IP; as a client it keeps one connection to its
  /// host. Every connection is read packet by packet on its own background thread, and each packet
  /// raises the event its command type (and for type 10 its JSON "command") selects, on that thread.
  /// </summary>
  public partial class NetworkManager : INotifyPropertyChanged
  {
    private const int ConnectTimeoutMs = 5000;
    private const int SendTimeoutMs = 10000;

    private static readonly NetworkManager instance = new NetworkManager();

    private readonly object sync = new object();
    private readonly Dictionary<IPAddress, Connection> clients = new Dictionary<IPAddress, Connection>();
    private TcpListener listener;
    private volatile Connection hostConnection;

    public static NetworkManager Instance
    {
      get { return instance; }
    }

    public delegate void DmClientDisconnectDelegate(DmUserHandle user);

    /// <summary>A Logout (type 10), from a client on the host or from the host on a client.</summary>
    public event LogoutMsgReceivedEventHandler LogoutMsgReceived;
    /// <summary>A client's login request (type 5): the body is the client's user object.</summary>
    public event LoginRequestReceivedEventHandler LoginRequestReceived;
    /// <summary>The host's answer to the login request (type 2 granted, 1 denied).</summary>
    public event LoginResponseEventHandler LoginResponseReceived;
    /// <summary>A client's ConfirmLogin (type 10).</summary>
    public event LoginConfirmationReceivedEventHandler LoginConfirmationReceived;
    /// <summary>The host's HostHeartBeat (type 10).</summary>
    public event HostHeartBeatReceivedEventHandler HostHeartBeatReceived;
    /// <summary>A client's ClientHeartBeat (type 10).</summary>
    public event ClientHeartBeatReceivedEventHandler ClientHeartBeatReceived;
    /// <summary>A group join/leave/change notice from the host (type 4).</summary>
    public event UserProtocolMsgReceivedEventHandler UserProtocolMsgReceived;
    /// <summary>An FSP message (DmCmdType.CMD_TYPE_COMMAND).</summary>
    public event FspMessageReceivedEventHandler FspMessageReceived;
    /// <summary>A message to relay (type 7, on the host) or a relayed one (type 11, on a client).</summary>
    public event FwdMessageReceivedEventHandler FwdMessageReceived;
    /// <summary>A chat message (type 3).</summary>
    public event ChatMessageReceivedEventHandler ChatMessageReceived;
    /// <summary>The host evicted this client (type 6).</summary>
    public event EvictMemberReceivedEventHandler EvictMemberReceived;
    /// <summary>
    /// A client's connection closed without this side closing it. The user is the registered
    /// member of that IP, else the one its login request named; a client that sent neither is not reported.
    /// </summary>
    public event DmClientDisconnectDelegate OnClientDisconnected;

    public event PropertyChangedEventHandler PropertyChanged;

    internal void OnPropertyChanged(string name)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    #region listening (host side)
    /// <summary>Listens for clients on the settings' TCP port; does nothing if already listening.</summary>
    public void StartTcpListening()
    {
      TcpListener l;
      lock (sync)
      {
        if (listener != null)
          return;
        int port = IniFile.Instance.GetTcpPort();
        try
        {
          l = new TcpListener(IPAddress.Any, port);
          l.Start();
        }
        catch (SocketException e)
        {
          loggers.loger.Instance.Error("NetworkManager: cannot listen on " + port + ": " + e.Message);
          return;
        }
        listener = l;
      }
      Thread t = new Thread(() => AcceptLoop(l)) { IsBackground = true, Name = "GroupTcpAccept" };
      t.Start();
      loggers.loger.Instance.Info("NetworkManager: listening on " + ((IPEndPoint)l.LocalEndpoint).Port);
    }

    /// <summary>Stops the listener and closes every client connection, so no more packets come in.</summary>
    public void StopTcpListening()
    {
      TcpListener l;
      List<Connection> open;
      lock (sync)
      {
        l = listener;
        listener = null;
        open = new List<Connection>(clients.Values);
        clients.Clear();
      }
      if (l != null)
        l.Stop();
      foreach (Connection c in open)
        c.Close();
    }

    private void AcceptLoop(TcpListener l)
    {
      while (true)
      {
        TcpClient client;
        try
        {
          client = l.AcceptTcpClient();
        }
        catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
        {
          return;
        }
        Connection conn;
        try
        {
          conn = new Connection(client, true);
        }
        catch (Exception e)
        {
          loggers.loger.Instance.Debug("NetworkManager: accept failed, " + e.Message);
          client.Close();
          continue;
        }
        Connection old;
        lock (sync)
        {
          if (listener != l)
          {
            conn.Close();
            return;
          }
          clients.TryGetValue(conn.Remote, out old);
          clients[conn.Remote] = conn;
        }
        // A client that connects again replaces its old connection.
        if (old != null)
          old.Close();
        loggers.loger.Instance.Debug("NetworkManager: client connected " + conn.Remote);
        StartReader(conn);
      }
    }

    /// <summary>Closes the connection to the client at ip; no OnClientDisconnected follows.</summary>
    public void DisconnectSpecificClient(IPAddress ip)
    {
      Connection conn;
      lock (sync)
      {
        if (clients.TryGetValue(ip, out conn))
          clients.Remove(ip);
      }
      if (conn != null)
        conn.Close();
    }
    #endregion

    #region client side
    /// <summary>
    /// Connects to the host at hostIp:port (replacing any earlier host connection) and sends this
    /// PC's login request. The answer arrives as LoginResponseReceived; failures are logged.
    /// </summary>
    public void JoinWlanGroup(IPAddress hostIp, int port)
    {
      StopClient();
      TcpClient client = new TcpClient(AddressFamily.InterNetwork);
      Connection conn;
      try
      {
        IAsyncResult ar = client.BeginConnect(hostIp, port, null, null);
        if (!ar.AsyncWaitHandle.WaitOne(ConnectTimeoutMs))
          throw new TimeoutException("timed out");
        client.EndConnect(ar);
        conn = new Connection(client, false);
      }
      catch (Exception e)
      {
        client.Close();
        loggers.loger.Instance.Error("NetworkManager: connect to " + hostIp + ":" + port + " failed, " + e.Message);
        return;
      }

      lock (sync)
        hostConnection = conn;
      StartReader(conn);

      try
      {
        string body = DmUserHandleManager.Instance.GetLocalUserByRemote(hostIp.ToString()).ConvertToJsonString(false);
        DmPacketHeader header = NewHeader((byte)DmPacketType.DM_LOGIN_REQUEST, hostIp);
        conn.Send(new DmTcpPacket(conn.Local, hostIp, header, body));
        loggers.loger.Instance.Info("NetworkManager: login request sent to " + hostIp + ":" + port);
      }
      catch (Exception e)
      {
        loggers.loger.Instance.Error("NetworkManager: login request to " + hostIp + " failed, " + e.Message);
      }
    }

    /// <summary>Closes the connection to the host, if any.</summary>
    public void StopClient()
    {
      Connection conn;
      lock (sync)
      {
        conn = hostConnection;
        hostConnection = null;
      }
      if (conn != null)
        conn.Close();
    }
    #endregion

    #region sending
    /// <summary>Host to client: sends the packet on the connection of the client at packet.TargetIp.</summary>
    public void DoSendCommandToClient(DmTcpPacket packet)
    {
      Connection conn = FindClient(packet.TargetIp);
      if (conn == null)
      {
        loggers.loger.Instance.Warn("NetworkManager: no connection to client " + packet.TargetIp);
        return;
      }
      Send(conn, packet);
    }

    /// <summary>Client to host: sends the packet on the connection to the host.</summary>
    public void DoSendCommandToHost(DmTcpPacket packet)
    {
      Connection conn = hostConnection;
      if (conn == null)
      {
        loggers.loger.Instance.Warn("NetworkManager: not connected to a host");
        return;
      }
      Send(conn, packet);
    }

    /// <summary>Tells a client it has been evicted (type 6), before the host drops it.</summary>
    public void SendEvictMessage(DmUserHandle user)
    {
      try
      {
        IPAddress ip = IPAddress.Parse(user.IpAddr);
        Connection conn = FindClient(ip);
        if (conn == null)
        {
          loggers.loger.Instance.Warn("NetworkManager: evict, no connection to " + ip);
          return;
        }
        JObject body = new JObject();
        body.Add("command", "Evict");
        body.Add("commandContent", JObject.Parse(DmUserHandleManager.Instance.GetLocalUserByRemote(user.IpAddr).ConvertToJsonString(true)));
        DmPacketHeader header = NewHeader((byte)DmPacketType.DM_EVICT, ip);
        Send(conn, new DmTcpPacket(conn.Local, ip, header, body.ToString()));
      }
      catch (Exception e)
      {
        loggers.loger.Instance.Error("NetworkManager: evict failed, " + e.Message);
      }
    }

    /// <summary>
    /// Sends a chat message to every other member: the host to each client; a client to its host,
    /// with a FWD packet per other member that the host relays. The body is
    /// {"chat":{"type","subtype","content","from"}}.
    /// </summary>
    public void SendChatMessage(string content, int type, int subtype)
    {
      try
      {
        Connection toHost = hostConnection;
        if (toHost != null)
        {
          DmUserHandle host = DmUserHandleManager.Instance.RemoteHost;
          string body = ChatBody(content, type, subtype, toHost.Local);
          Send(toHost, new DmTcpPacket(toHost.Local, toHost.Remote,
            NewHeader((byte)DmPacketType.DM_CHAT, toHost.Remote), body));
          foreach (DmUserHandle user in DmUserHandleManager.Instance.RemoteUserList.ToArray())
          {
            IPAddress ip;
            if (!IPAddress.TryParse(user.IpAddr, out ip) || ip.Equals(toHost.Remote)
              || (host != null && user.IpAddr == host.IpAddr))
              continue;
            Send(toHost, new DmTcpPacket(toHost.Local, ip, NewHeader((byte)DmPacketType.DM_FWD, ip), body));
          }
          return;
        }

        foreach (DmUserHandle user in DmUserHandleManager.Instance.RemoteUserList.ToArray())
        {
          IPAddress ip;
          if (!IPAddress.TryParse(user.IpAddr, out ip))
            continue;
          Connection conn = FindClient(ip);
          if (conn == null)
          {
            loggers.loger.Instance.Warn("NetworkManager: chat, no connection to " + ip);
            continue;
          }
          string body = ChatBody(content, type, subtype, conn.Local);
          Send(conn, new DmTcpPacket(conn.Local, ip, NewHeader((byte)DmPacketType.DM_CHAT, ip), body));
        }
      }
      catch (Exception e)
      {
        loggers.loger.Instance.Error("NetworkManager: chat failed, " + e.Message);
      }
    }

    /// <summary>Sends a transfer-control message (DmTransferMessage JSON) to one user as an FSP MESSAGE.</summary>
    public void SendTransferMessage(string json, bool asHost, DmUserHandle to)
    {
      try
      {
        JArray contents = new JArray();
        contents.Add(JObject.Parse(json));
        SendFsp(to.IpAddr, DmFspMsg.Message, contents, asHost);
      }
      catch (Exception e)
      {
        loggers.loger.Instance.Error("NetworkManager: transfer message failed, " + e.Message);
      }
    }

    /// <summary>
    /// Sends an FSP message to the member at toIp: a host straight to that client, a client to its
    /// host, which forwards it by "To".
    /// </summary>
    internal void SendFspMessage(string toIp, string method, JArray contents)
    {
      SendFsp(toIp, method, contents, hostConnection == null);
    }

    private void SendFsp(string toIp, string method, JArray contents, bool asHost)
    {
      IPAddress to = IPAddress.Parse(toIp);
      Connection conn = asHost ? FindClient(to) : hostConnection;
      if (conn == null)
      {
        loggers.loger.Instance.Warn("NetworkManager: FSP " + method + ", no connection toward " + toIp);
        return;
      }
      string body = new DmFspMsg(toIp, conn.Local.ToString(), method, contents).Packetize();
      DmPacketHeader header = NewHeader((byte)DmCmdType.CMD_TYPE_COMMAND, to);
      Send(conn, new DmTcpPacket(conn.Local, to, header, body));
    }

    private static string ChatBody(string content, int type, int subtype, IPAddress from)
    {
      JObject chat = new JObject();
      chat.Add("type", type);
      chat.Add("subtype", subtype);
      // A file (type 2) travels as the URL where this PC's file server offers it to that receiver.
      JObject offer = type == 2 && File.Exists(content) ? DmTransferManager.CreateFileTransferObject(content, true) : null;
      if (offer != null)
        content = new UriBuilder((string)offer[DmTransferConsts.KeyUrl]) { Host = from.ToString() }.Uri.AbsoluteUri;
      chat.Add("content", content ?? "");
      chat.Add("from", from.ToString());
      JObject body = new JObject();
      body.Add("chat", chat);
      return body.ToString();
    }

    private static DmPacketHeader NewHeader(byte cmdType, IPAddress ip)
    {
      DmPacketHeader header = new DmPacketHeader();
      header.CmdType = cmdType;
      header.TransactionId = DmTransctionIdManager.Instance.GetNextTransactionId();
      header.IpAddr = Utilities.IPGen(ip);
      return header;
    }

    private static void Send(Connection conn, DmTcpPacket packet)
    {
      try
      {
        conn.Send(packet);
      }
      catch (Exception e)
      {
        // The reader thread notices the broken connection and reports it.
        loggers.loger.Instance.Warn("NetworkManager: send to " + conn.Remote + " failed, " + e.Message);
      }
    }

    private Connection FindClient(IPAddress ip)
    {
      lock (sync)
      {
        Connection conn;
        clients.TryGetValue(ip, out conn);
        return conn;
      }
    }
    #endregion

    #region receiving
    private void StartReader(Connection conn)
    {
      Thread t = new Thread(() => ReadLoop(conn)) { IsBackground = true, Name = "GroupTcpRead " + conn.Remote };
      t.Start();
    }

    private void ReadLoop(Connection conn)
    {
      try
      {
        while (true)
        {
          DmTcpPacket packet = DmTcpPacket.Read(conn.Stream, conn.Remote, conn.Local);
          if (packet == null)
            break;
          try
          {
            Dispatch(conn, packet);
          }
          catch (Exception e)
          {
            loggers.loger.Instance.Error("NetworkManager: handling packet type " + packet.CommandHeader.CmdType
              + " from " + conn.Remote + " failed, " + e.Message);
          }
        }
      }
      catch (Exception e)
      {
        if (!conn.ClosedByUs)
          loggers.loger.Instance.Debug("NetworkManager: connection " + conn.Remote + " broke, " + e.Message);
      }
      ConnectionEnded(conn);
    }

    private void ConnectionEnded(Connection conn)
    {
      bool byUs = conn.ClosedByUs;
      lock (sync)
      {
        Connection registered;
        if (conn.IsHostSide)
        {
          if (clients.TryGetValue(conn.Remote, out registered) && registered == conn)
            clients.Remove(conn.Remote);
        }
        else if (hostConnection == conn)
        {
          hostConnection = null;
        }
      }
      conn.Close();
      loggers.loger.Instance.Info("NetworkManager: connection " + conn.Remote + " closed" + (byUs ? " here" : " by the peer"));
      if (!conn.IsHostSide || byUs)
        return;
      DmUserHandle user = DisconnectedUser(conn);
      DmClientDisconnectDelegate handler = OnClientDisconnected;
      if (handler != null && user != null)
      {
        try
        {
          handler(user);
        }
        catch (Exception e)
        {
          loggers.loger.Instance.Error("NetworkManager: client disconnect handling failed, " + e.Message);
        }
      }
    }

    private static DmUserHandle DisconnectedUser(Connection conn)
    {
      string ip = conn.Remote.ToString();
      DmUserHandle user = DmUserHandleManager.Instance.FindUserByIpAddress(ip);
      if (user != null)
        return user;
      if (conn.LoginJson != null)
      {
        try
        {
          return new DmUserHandle(JObject.Parse(conn.LoginJson));
        }
        catch (Exception e)
        {
          loggers.loger.Instance.Debug("NetworkManager: unreadable login of " + ip + ", " + e.Message);
        }
      }
      return null;
    }

    private void Dispatch(Connection conn, DmTcpPacket packet)
    {
      byte type = packet.CommandHeader.CmdType;
      switch (type)
      {
        case (byte)DmPacketType.DM_LOGIN_DENIED:
        case (byte)DmPacketType.DM_LOGIN_GRANTED:
          LoginResponseReceived?.Invoke(this, new LoginResponseEventArgs(packet, type == (byte)DmPacketType.DM_LOGIN_GRANTED));
          break;
        case (byte)DmPacketType.DM_CHAT:
          ChatMessageReceived?.Invoke(this, new ChatMessageReceivedEventArgs(packet));
          break;
        case (byte)DmPacketType.DM_USER_MSG:
          UserProtocolMsgReceived?.Invoke(this, new UserProtocolMsgReceivedEventArgs(packet));
          break;
        case (byte)DmPacketType.DM_LOGIN_REQUEST:
          conn.LoginJson = packet.MetaData;
          LoginRequestReceived?.Invoke(this, new LoginRequestReceivedEventArgs(packet));
          break;
        case (byte)DmPacketType.DM_EVICT:
          EvictMemberReceived?.Invoke(this, new EvictMemberReceivedEventArgs(packet));
          break;
        case (byte)DmPacketType.DM_FWD:
        case (byte)DmPacketType.DM_FWD_RELAYED:
          FwdMessageReceived?.Invoke(this, new FwdMessageReceivedEventArgs(packet));
          break;
        case (byte)DmCmdType.CMD_TYPE_COMMAND:
          FspMessageReceived?.Invoke(this, new FspMessageReceivedEventArgs(packet));
          break;
        case (byte)DmPacketType.DM_USER_PROTOCOL:
          DispatchCommand(conn, packet);
          break;
        default:
          loggers.loger.Instance.Warn("NetworkManager: unknown packet type " + type + " from " + conn.Remote);
          break;
      }
    }

    /// <summary>Type 10: the JSON "command" tells ConfirmLogin, heartbeats and Logout apart.</summary>
    private void DispatchCommand(Connection conn, DmTcpPacket packet)
    {
      JObject body = JObject.Parse(packet.MetaData);
      string command = (string)body["command"];
      switch (command)
      {
        case "ConfirmLogin":
          LoginConfirmationReceived?.Invoke(this, new LoginConfirmationReceivedEventArgs(packet));
          break;
        case "ClientHeartBeat":
          ClientHeartBeatReceived?.Invoke(this, new HeartBeatReceivedEventArgs(packet));
          break;
        case "HostHeartBeat":
          HostHeartBeatReceived?.Invoke(this, new HeartBeatReceivedEventArgs(packet));
          break;
        case "Logout":
          LogoutMsgReceived?.Invoke(this, new LogoutMsgReceivedEventArgs(packet));
          break;
        default:
          loggers.loger.Instance.Warn("NetworkManager: unknown command " + command + " from " + conn.Remote);
          break;
      }
    }
    #endregion

    /// <summary>One TCP connection of the group; writes are serialized.</summary>
    private sealed class Connection
    {
      private readonly TcpClient client;
      private readonly object writeLock = new object();
      private volatile bool closedByUs;

      public Connection(TcpClient client, bool isHostSide)
      {
        this.client = client;
        IsHostSide = isHostSide;
        client.NoDelay = true;
        client.SendTimeout = SendTimeoutMs;
        Stream = client.GetStream();
        Remote = Plain(((IPEndPoint)client.Client.RemoteEndPoint).Address);
        Local = Plain(((IPEndPoint)client.Client.LocalEndPoint).Address);
      }

      /// <summary>True for a connection this PC accepted as host, false for its own connection to a host.</summary>
      public bool IsHostSide { get; private set; }

      public NetworkStream Stream { get; private set; }

      public IPAddress Remote { get; private set; }

      public IPAddress Local { get; private set; }

      /// <summary>The body of the login request received on this connection, if any.</summary>
      public string LoginJson { get; set; }

      public bool ClosedByUs
      {
        get { return closedByUs; }
      }

      public void Send(DmTcpPacket packet)
      {
        byte[] bytes = packet.ToBytes();
        lock (writeLock)
        {
          Stream.Write(bytes, 0, bytes.Length);
          Stream.Flush();
        }
      }

      public void Close()
      {
        closedByUs = true;
        try
        {
          client.Client.Shutdown(SocketShutdown.Both);
        }
        catch (Exception)
        {
          // already closed
        }
        client.Close();
      }

      private static IPAddress Plain(IPAddress ip)
      {
        return ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;
      }
    }
  }
}
