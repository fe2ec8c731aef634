using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;
using ZapyaUtilities;

/// <summary>
/// Another device in the engine's group, played by the test over one TCP connection on loopback:
/// it speaks the group's packets (DmTcpPacket) and keeps every packet it receives.
/// </summary>
internal sealed class EnginePeer : IDisposable
{
  public const int WaitMs = 5000;

  private readonly TcpClient tcp;
  private readonly NetworkStream stream;
  private readonly List<DmTcpPacket> inbox = new List<DmTcpPacket>();
  private readonly List<TcpListener> servers = new List<TcpListener>();
  private volatile bool closed;

  public string Ip { get; private set; }
  public string Name { get; private set; }
  public string Imei { get; private set; }

  /// <summary>True once the engine closed the connection.</summary>
  public bool Closed
  {
    get { return closed; }
  }

  private EnginePeer(TcpClient tcp, string ip, string name)
  {
    this.tcp = tcp;
    stream = tcp.GetStream();
    Ip = ip;
    Name = name;
    Imei = Guid.NewGuid().ToString("N");
    IPAddress remote = ((IPEndPoint)tcp.Client.RemoteEndPoint).Address;
    new Thread(() => ReadLoop(remote)) { IsBackground = true, Name = "peer " + name }.Start();
  }

  /// <summary>A device at ip (any 127.x.y.z address) that connects to the engine's group port.</summary>
  public static EnginePeer Connect(string ip, int port, string name)
  {
    TcpClient c = new TcpClient(new IPEndPoint(IPAddress.Parse(ip), 0));
    c.Connect(IPAddress.Loopback, port);
    return new EnginePeer(c, ip, name);
  }

  /// <summary>A group host at 127.0.0.1 that takes the engine's connection to listener.</summary>
  public static EnginePeer Accept(TcpListener listener, string name)
  {
    var accept = listener.AcceptTcpClientAsync();
    Assert.True(accept.Wait(WaitMs), "the engine did not connect to the host");
    return new EnginePeer(accept.Result, "127.0.0.1", name);
  }

  /// <summary>This device as a group member object ({"handle","ipaddr","imgIndex","imei"[,"platform"]}).</summary>
  public JObject User(bool brief = true)
  {
    JObject u = new JObject { ["handle"] = Utilities.EncodeTo62(Name), ["ipaddr"] = Ip, ["imgIndex"] = 0, ["imei"] = Imei };
    if (!brief)
      u["platform"] = "Android";
    return u;
  }

  public void Send(byte cmdType, string body, int transactionId = 0, byte lastCmd = 0)
  {
    DmPacketHeader header = new DmPacketHeader();
    header.CmdType = cmdType;
    header.TransactionId = transactionId != 0 ? transactionId : DmTransctionIdManager.Instance.GetNextTransactionId();
    header.LastCmd = lastCmd;
    header.IpAddr = Utilities.IPGen(IPAddress.Loopback);
    byte[] bytes = new DmTcpPacket(IPAddress.Parse(Ip), IPAddress.Loopback, header, body).ToBytes();
    stream.Write(bytes, 0, bytes.Length);
  }

  /// <summary>A type-10 command (ConfirmLogin, heartbeats, Logout) naming this device.</summary>
  public void SendCommand(string command)
  {
    JObject body = new JObject { ["command"] = command };
    if (command.EndsWith("HeartBeat"))
    {
      body["isOnline"] = false;
      body["maxMissHeartBeat"] = 4;
    }
    if (command == "Logout")
      body["userMessage"] = "I want to quit";
    if (command != "ConfirmLogin")
      body["commandContent"] = User();
    Send((byte)DmPacketType.DM_USER_PROTOCOL, body.ToString());
  }

  /// <summary>An FSP message to the engine (at 127.0.0.1).</summary>
  public void SendFsp(string method, params JObject[] contents)
  {
    JObject hdr = new JObject { ["To"] = "127.0.0.1", ["From"] = Ip, ["Method"] = method, ["Contents"] = new JArray(contents) };
    Send((byte)DmCmdType.CMD_TYPE_COMMAND, new JObject { ["MsgHdr"] = hdr }.ToString());
  }

  /// <summary>The first packet received (and not yet taken) that matches; fails after ms.</summary>
  public DmTcpPacket WaitFor(Func<DmTcpPacket, bool> match, string what, int ms = WaitMs)
  {
    DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
    while (true)
    {
      lock (inbox)
      {
        DmTcpPacket p = inbox.Find(x => match(x));
        if (p != null)
        {
          inbox.Remove(p);
          return p;
        }
      }
      Assert.True(DateTime.UtcNow < end, Name + " got no " + what);
      Thread.Sleep(20);
    }
  }

  public DmTcpPacket WaitForCommand(string command, int ms = WaitMs)
  {
    return WaitFor(p => p.CommandHeader.CmdType == (byte)DmPacketType.DM_USER_PROTOCOL && Command(p) == command, command, ms);
  }

  /// <summary>The first content of an FSP packet with this method.</summary>
  public JObject WaitForFsp(string method)
  {
    DmTcpPacket p = WaitFor(x => x.CommandHeader.CmdType == (byte)DmCmdType.CMD_TYPE_COMMAND
      && (string)Body(x)["MsgHdr"]["Method"] == method, "FSP " + method);
    return (JObject)Body(p)["MsgHdr"]["Contents"][0];
  }

  public static JObject Body(DmTcpPacket p)
  {
    return JObject.Parse(p.MetaData);
  }

  private static string Command(DmTcpPacket p)
  {
    try
    {
      return (string)Body(p)["command"];
    }
    catch (Exception)
    {
      return null;
    }
  }

  /// <summary>Offers data as a file this device serves over HTTP, in the shape of a file offer.</summary>
  public JObject Offer(string name, byte[] data)
  {
    TcpListener server = new TcpListener(IPAddress.Parse(Ip), 0);
    server.Start();
    lock (servers)
      servers.Add(server);
    new Thread(() => Serve(server, data)) { IsBackground = true, Name = "peer http " + Name }.Start();
    string key = Guid.NewGuid().ToString("N");
    return new JObject
    {
      ["name"] = name, ["size"] = data.Length, ["category"] = DmTransferManager.GetZapyaCategoryByName(name),
      ["key"] = key, ["device_id"] = Imei, ["time"] = Utilities.CurrentTimeMillis(), ["is_dir"] = false,
      ["url"] = "http://" + Ip + ":" + ((IPEndPoint)server.LocalEndpoint).Port + "/file/" + key + "/" + name,
    };
  }

  private static void Serve(TcpListener server, byte[] data)
  {
    try
    {
      while (true)
      {
        using (TcpClient c = server.AcceptTcpClient())
        using (NetworkStream s = c.GetStream())
        {
          StreamReader r = new StreamReader(s, Encoding.ASCII);
          while (!string.IsNullOrEmpty(r.ReadLine()))
          {
          }
          byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + data.Length + "\r\nConnection: close\r\n\r\n");
          s.Write(head, 0, head.Length);
          s.Write(data, 0, data.Length);
        }
      }
    }
    catch (Exception)
    {
      // the server was stopped
    }
  }

  private void ReadLoop(IPAddress remote)
  {
    try
    {
      DmTcpPacket p;
      while ((p = DmTcpPacket.Read(stream, remote, IPAddress.Parse(Ip))) != null)
      {
        lock (inbox)
          inbox.Add(p);
      }
    }
    catch (Exception)
    {
      // the connection broke
    }
    closed = true;
  }

  public void Dispose()
  {
    lock (servers)
      servers.ForEach(s => s.Stop());
    tcp.Close();
  }
}
