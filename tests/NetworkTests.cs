/*
 * Tests the TCP packet format and the NetworkManager singleton. One test round-trips a DmTcpPacket
 * through a stream. The others make this process listen on a free port and join itself over
 * loopback, so it plays both host and client. Handlers attach to the singleton's events and signal
 * a ManualResetEventSlim or a BlockingCollection, which the test waits on for up to WaitMs. Each
 * handler is detached in a finally block so later tests never see it.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;
using ZapyaUtilities;

public class NetworkTests
{
  private const int WaitMs = 5000;

  /// <summary>
  /// A transactionId of 0 takes the next id from the shared manager, so a reply can reuse a
  /// request's id while other packets get fresh ones; DataLen counts UTF-8 bytes, not characters.
  /// </summary>
  private static DmTcpPacket Packet(byte cmdType, string body, int transactionId = 0)
  {
    DmPacketHeader header = new DmPacketHeader();
    header.CmdType = cmdType;
    header.TransactionId = transactionId != 0 ? transactionId : DmTransctionIdManager.Instance.GetNextTransactionId();
    header.DataLen = Encoding.UTF8.GetBytes(body).Length;
    header.IpAddr = Utilities.IPGen(IPAddress.Loopback);
    return new DmTcpPacket(IPAddress.Loopback, IPAddress.Loopback, header, body);
  }

  /// <summary>
  /// Listens on a free port, joins it from this same process and runs body with the login request
  /// the listener received; everything is stopped afterwards.
  /// </summary>
  private static void WithJoinedClient(Action<DmTcpPacket> body, bool stopClientFirst = false)
  {
    NetworkManager nm = NetworkManager.Instance;
    int port = BuildTests.FreePort();
    // The port goes into IniFile before StartTcpListening, so the listener and the later
    // JoinWlanGroup use the same free port.
    IniFile.Instance.SetTcpPort(port);
    DmTcpPacket request = null;
    var got = new ManualResetEventSlim();
    // request is set on the listener's thread; waiting on got before calling body ensures body
    // sees the value.
    LoginRequestReceivedEventHandler onLogin = (s, e) => { request = e.TcpPacket; got.Set(); };
    nm.LoginRequestReceived += onLogin;
    nm.StartTcpListening();
    try
    {
      nm.JoinWlanGroup(IPAddress.Loopback, port);
      Assert.True(got.Wait(WaitMs), "no login request");
      body(request);
    }
    finally
    {
      nm.LoginRequestReceived -= onLogin;
      // With stopClientFirst the client is stopped before the listener as well as after it.
      if (stopClientFirst)
        nm.StopClient();
      nm.StopTcpListening();
      nm.StopClient();
    }
  }

  [Fact]
  public void PacketWrittenAndReadBackKeepsHeaderAndBody()
  {
    // The non-ASCII text makes the UTF-8 byte length differ from the character count (é takes 2
    // bytes, each Chinese character 3), so a reader that used character counts would cut the body.
    string body = "{\"chat\":{\"content\":\"héllo 你好\"}}";
    DmPacketHeader header = new DmPacketHeader();
    header.CmdType = 4;
    header.TransactionId = 123456;
    header.LastCmd = 5;
    header.DataLen = Encoding.UTF8.GetBytes(body).Length;
    header.IpAddr = Utilities.IPGen(IPAddress.Parse("192.168.43.7"));
    DmTcpPacket sent = new DmTcpPacket(IPAddress.Loopback, IPAddress.Loopback, header, body);

    MemoryStream wire = new MemoryStream();
    byte[] bytes = sent.ToBytes();
    wire.Write(bytes, 0, bytes.Length);
    // The packet is written twice so the test can check that Read takes exactly one packet: the
    // second Read gets the copy and the third returns null at end of stream.
    wire.Write(bytes, 0, bytes.Length);
    wire.Position = 0;

    DmTcpPacket read = DmTcpPacket.Read(wire, IPAddress.Loopback, IPAddress.Loopback);
    Assert.Equal(4, read.CommandHeader.CmdType);
    Assert.Equal(123456, read.CommandHeader.TransactionId);
    Assert.Equal(5, read.CommandHeader.LastCmd);
    Assert.Equal(Encoding.UTF8.GetBytes(body).Length, read.CommandHeader.DataLen);
    Assert.Equal("192.168.43.7", Utilities.IpDisGen(read.CommandHeader.IpAddr));
    Assert.Equal(body, read.MetaData);
    Assert.NotNull(DmTcpPacket.Read(wire, IPAddress.Loopback, IPAddress.Loopback));
    Assert.Null(DmTcpPacket.Read(wire, IPAddress.Loopback, IPAddress.Loopback));
  }

  [Fact]
  public void LoginRequestReachesListenerWithSenderAddress()
  {
    WithJoinedClient(request =>
    {
      Assert.Equal(IPAddress.Loopback, request.SenderIp);
      Assert.Equal(IPAddress.Loopback, request.TargetIp);
      // The login request body is JSON describing the joining user, and its IpAddr should be the
      // loopback sender's.
      DmUserHandle user = new DmUserHandle(JObject.Parse(request.MetaData));
      Assert.Equal("127.0.0.1", user.IpAddr);
    });
  }

  [Fact]
  public void LoginResponseReachesClientWithAcceptedFromCommandType()
  {
    WithJoinedClient(request =>
    {
      NetworkManager nm = NetworkManager.Instance;
      var responses = new System.Collections.Concurrent.BlockingCollection<LoginResponseEventArgs>();
      LoginResponseEventHandler onResponse = (s, e) => responses.Add(e);
      nm.LoginResponseReceived += onResponse;
      try
      {
        int id = request.CommandHeader.TransactionId;
        // The type 2 reply reuses the request's transaction id and grants the login; the type 1
        // reply gets a fresh id and denies it. The test expects both to raise
        // LoginResponseReceived, with Accepted following the command type.
        nm.DoSendCommandToClient(Packet(2, "{\"isOnline\":false,\"reason\":2,\"isGranted\":true,\"userList\":[]}", id));
        nm.DoSendCommandToClient(Packet(1, "{\"isOnline\":false,\"reason\":5,\"isGranted\":false}"));

        LoginResponseEventArgs granted, denied;
        // Responses are taken in order, so the test relies on them arriving in the order they were
        // sent.
        Assert.True(responses.TryTake(out granted, WaitMs));
        Assert.True(responses.TryTake(out denied, WaitMs));
        Assert.True(granted.Accepted);
        Assert.Equal(id, granted.TcpPacket.CommandHeader.TransactionId);
        Assert.Equal(IPAddress.Loopback, granted.TcpPacket.SenderIp);
        Assert.False(denied.Accepted);
        Assert.Equal(5, (int)JObject.Parse(denied.TcpPacket.MetaData)["reason"]);
      }
      finally
      {
        nm.LoginResponseReceived -= onResponse;
      }
    });
  }

  [Fact]
  public void DroppedConnectionRaisesClientDisconnected()
  {
    NetworkManager nm = NetworkManager.Instance;
    DmUserHandle dropped = null;
    var got = new ManualResetEventSlim();
    // The handler is attached before joining so the disconnect cannot be missed; the body stops
    // the client, and the listener side should report the dropped user by its loopback address.
    NetworkManager.DmClientDisconnectDelegate onDrop = u => { dropped = u; got.Set(); };
    nm.OnClientDisconnected += onDrop;
    try
    {
      WithJoinedClient(request =>
      {
        nm.StopClient();
        Assert.True(got.Wait(WaitMs), "no disconnect event");
        Assert.Equal("127.0.0.1", dropped.IpAddr);
      });
    }
    finally
    {
      nm.OnClientDisconnected -= onDrop;
    }
  }

  [Fact]
  public void LogoutAndHeartBeatOfTypeTenRaiseDifferentEvents()
  {
    WithJoinedClient(request =>
    {
      NetworkManager nm = NetworkManager.Instance;
      DmTcpPacket logout = null, heartBeat = null;
      var gotLogout = new ManualResetEventSlim();
      var gotHeartBeat = new ManualResetEventSlim();
      LogoutMsgReceivedEventHandler onLogout = (s, e) => { logout = e.TcpPacket; gotLogout.Set(); };
      HostHeartBeatReceivedEventHandler onHeartBeat = (s, e) => { heartBeat = e.TcpPacket; gotHeartBeat.Set(); };
      nm.LogoutMsgReceived += onLogout;
      nm.HostHeartBeatReceived += onHeartBeat;
      try
      {
        JObject content = JObject.Parse(request.MetaData);
        // Both messages carry the login request body as commandContent and go out with command
        // type 10, so only the "command" field can decide which event fires.
        JObject hb = new JObject { { "isOnline", false }, { "maxMissHeartBeat", 4 }, { "command", "HostHeartBeat" }, { "commandContent", content } };
        JObject lo = new JObject { { "command", "Logout" }, { "userMessage", "I want to quit" }, { "commandContent", content } };
        nm.DoSendCommandToClient(Packet(10, hb.ToString()));
        nm.DoSendCommandToClient(Packet(10, lo.ToString()));

        Assert.True(gotHeartBeat.Wait(WaitMs), "no heartbeat event");
        Assert.True(gotLogout.Wait(WaitMs), "no logout event");
        Assert.Equal("HostHeartBeat", (string)JObject.Parse(heartBeat.MetaData)["command"]);
        Assert.Equal("Logout", (string)JObject.Parse(logout.MetaData)["command"]);
      }
      finally
      {
        nm.LogoutMsgReceived -= onLogout;
        nm.HostHeartBeatReceived -= onHeartBeat;
      }
    });
  }
}
