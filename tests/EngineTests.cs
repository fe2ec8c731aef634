/*
 * Runs the engine end to end in one process. EngineFixture starts the single Engine once for every
 * test in the "Engine" collection. It gives the engine free ports, a temp save folder and a Wi-Fi
 * adapter whose air file it shares with a second adapter playing another PC. It also records state
 * entries, login requests and chat calls. Each test first brings the engine to WlanReady or
 * AllStarted through UI commands, then drives it from outside with EnginePeer devices on distinct
 * loopback addresses. Results are awaited by polling with timeouts. Settings and managers are
 * shared singletons, so tests restore what they change in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using NativeWifi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using ZapyaAuth;
using ZapyaEngine;
using ZapyaEngine.ViewModel;
using ZapyaUtilities;
using ZapyaUtilities.CamelLib;

/// <summary>
/// The one engine of the test run, started as the app's main window starts it: its settings point
/// at free ports and a temp save folder, its Wi-Fi adapter shares the air with one other PC's, and
/// the UI callbacks are recorded.
/// </summary>
public sealed class EngineFixture : IDisposable
{
  public readonly string Dir;
  public readonly string SaveDir;
  public readonly int TcpPort;
  /// <summary>Another PC's Wi-Fi adapter in the same air as the engine's.</summary>
  public readonly WifiAdapter OtherPc;
  /// <summary>
  /// Incremented with Interlocked by the chat delegate. Tests compare it with a value read before
  /// they act.
  /// </summary>
  public int ChatCalls;

  /// <summary>
  /// Every state entry with its cause and argument, in order. It is never cleared, so waits use
  /// offsets from Mark.
  /// </summary>
  private readonly List<(StateID State, StateTransitionCause Cause, object Var)> entered = new List<(StateID, StateTransitionCause, object)>();
  private readonly List<DmTcpPacket> loginRequests = new List<DmTcpPacket>();
  /// <summary>
  /// The delegates are kept in fields so Dispose can unsubscribe the same instances.
  /// </summary>
  private readonly Engine.StateChangedDelegate onEnter;
  private readonly Engine.StateInteractDelegate onInteract;
  private readonly Engine.UIDisplayDelegate onChat;

  public EngineFixture()
  {
    Dir = Path.Combine(Path.GetTempPath(), "engine-tests-" + Guid.NewGuid().ToString("N"));
    SaveDir = Path.Combine(Dir, "save");
    Directory.CreateDirectory(SaveDir);
    IniFile ini = IniFile.Instance;
    // Ports are all picked free before the engine starts. TcpPort is kept because peers connect to
    // it.
    ini.SetTcpPort(TcpPort = BuildTests.FreePort());
    ini.SetHttpPort(BuildTests.FreePort());
    ini.SetWlanUdpPort(FreeUdpPort());
    ini.SetWlanBroadcastAddress("127.0.0.1");
    ini.SetFileSavePath(SaveDir);
    ini.SetWifiAdapterPresent(true);
    ini.WriteValue(IniFile.SettingSection, IniFile.AsymmetricModeKey, "0");
    ini.WriteValue(IniFile.SettingSection, IniFile.StaticIpKey, "0");
    string air = Path.Combine(Dir, "air.txt");
    // Both adapters use one air file inside Dir rather than the default temp file. Networks hosted
    // by other runs stay invisible, and the file is deleted with Dir.
    VirtualWifi.Adapter = new WifiAdapter(air);
    OtherPc = new WifiAdapter(air);

    Engine eng = Engine.Instance;
    // The status bar's view model is bound before the engine starts.
    Assert.NotNull(ConnectionStatusViewModel.Instance);
    onEnter = (state, cause, var) => { lock (entered) entered.Add((state, cause, var)); };
    onInteract = (msg, var) =>
    {
      if (msg == StateMessage.LoginReqReceived)
        lock (loginRequests) loginRequests.Add((DmTcpPacket)var);
    };
    onChat = () => Interlocked.Increment(ref ChatCalls);
    // The recorders are attached before Start, so the first two entries, PreStarting and
    // WlanReady, are caught.
    eng.OnStateEnterDelegate += onEnter;
    eng.OnInteractDelegate += onInteract;
    eng.ChatMessageDelegate += onChat;
    eng.Start();
  }

  public void Dispose()
  {
    Engine eng = Engine.Instance;
    // The engine stops before its delegates are removed. The other adapter then takes its network
    // out of the air.
    eng.Stop();
    eng.OnStateEnterDelegate -= onEnter;
    eng.OnInteractDelegate -= onInteract;
    eng.ChatMessageDelegate -= onChat;
    OtherPc.StopHostedNetwork();
    VirtualWifi.Adapter = null;
    try
    {
      Directory.Delete(Dir, true);
    }
    catch (IOException)
    {
    }
  }

  internal static int FreeUdpPort()
  {
    // Binds UDP port 0 on loopback and returns the chosen port; disposing the client frees it
    // again.
    using (UdpClient u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
      return ((IPEndPoint)u.Client.LocalEndPoint).Port;
  }

  /// <summary>The states entered so far, in order.</summary>
  public (StateID State, StateTransitionCause Cause, object Var)[] Entered
  {
    get { lock (entered) return entered.ToArray(); }
  }

  public int Mark()
  {
    // Entries recorded so far. WaitEntered looks only past this count, so an earlier entry into
    // the same state does not count.
    return Entered.Length;
  }

  /// <summary>The first entry into state after mark.</summary>
  public (StateID State, StateTransitionCause Cause, object Var) WaitEntered(int mark, StateID state, int ms = EnginePeer.WaitMs)
  {
    (StateID State, StateTransitionCause Cause, object Var) found = default;
    // The Any lambda stores each entry it visits and stops at the first match, so found holds that
    // entry once the condition is true.
    EngineTests.WaitUntil(() => Entered.Skip(mark).Any(e => { found = e; return e.State == state; }), "entry into " + state, ms);
    return found;
  }

  /// <summary>The login request from ip that reached OnInteractDelegate.</summary>
  public DmTcpPacket WaitLoginRequest(string ip)
  {
    DmTcpPacket found = null;
    EngineTests.WaitUntil(() =>
    {
      lock (loginRequests)
        found = loginRequests.Find(p => p.SenderIp.ToString() == ip);
      return found != null;
    }, "login request from " + ip);
    return found;
  }
}

/// <summary>
/// xUnit creates one EngineFixture for every class in the "Engine" collection and disposes it after
/// the last of them.
/// </summary>
[CollectionDefinition("Engine")]
public class EngineCollection : ICollectionFixture<EngineFixture>
{
}

[Collection("Engine")]
public class EngineTests
{
  private static int lastPeer = 10;
  private readonly EngineFixture fx;

  public EngineTests(EngineFixture fx)
  {
    this.fx = fx;
  }

  private static Engine Eng
  {
    get { return Engine.Instance; }
  }

  internal static void WaitUntil(Func<bool> condition, string what, int ms = EnginePeer.WaitMs)
  {
    // Polls every 20 ms and fails with what once ms have passed without the condition holding.
    DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
    while (!condition())
    {
      Assert.True(DateTime.UtcNow < end, "timed out waiting for " + what);
      Thread.Sleep(20);
    }
  }

  private static void WaitState(StateID state, int ms = EnginePeer.WaitMs)
  {
    // The "now" part of the message is read once, when the wait begins.
    WaitUntil(() => Eng.GetCurrentState() == state, "state " + state + " (now " + Eng.GetCurrentState() + ")", ms);
  }

  /// <summary>Every peer gets its own loopback address, so a late disconnect never names a newer peer.</summary>
  private static string NextIp()
  {
    return "127.0.0." + Interlocked.Increment(ref lastPeer);
  }

  private static DmUserHandle Member(EnginePeer peer)
  {
    return DmUserHandleManager.Instance.FindUserByIpAddress(peer.Ip);
  }

  private static bool IsCommand(DmTcpPacket p, string command)
  {
    return p.CommandHeader.CmdType == (byte)DmPacketType.DM_USER_PROTOCOL && (string)EnginePeer.Body(p)["command"] == command;
  }

  /// <summary>Back to the resting state, as a restart of the engine's start sequence.</summary>
  private static void ToWlanReady()
  {
    // Outside WlanReady, the engine reruns its start sequence from PreStarting. The wait runs
    // either way.
    if (Eng.GetCurrentState() != StateID.WlanReady)
      Eng.Execute(new UICmdStateTransition(StateID.PreStarting, StateTransitionCause.EngineStart));
    WaitState(StateID.WlanReady);
  }

  /// <summary>The hotspot switch turned on.</summary>
  private static void StartHotspot()
  {
    ToWlanReady();
    Eng.Execute(new UICmdStateTransition(StateID.AllStarting, StateTransitionCause.UserStartHoptSpot));
    WaitState(StateID.AllStarted);
  }

  /// <summary>A peer that asks to join the hosted group, is granted by the UI and confirms.</summary>
  private EnginePeer Join(string name)
  {
    // Joining takes four steps: the login request, the UI's grant through UICmdLoginResponse, the
    // grant packet reaching the peer, and the peer's ConfirmLogin. Only after the confirmation
    // does the peer appear as a member.
    EnginePeer peer = EnginePeer.Connect(NextIp(), fx.TcpPort, name);
    peer.Send((byte)DmPacketType.DM_LOGIN_REQUEST, peer.User(false).ToString());
    Eng.Execute(new UICmdLoginResponse(fx.WaitLoginRequest(peer.Ip), true));
    peer.WaitFor(p => p.CommandHeader.CmdType == (byte)DmPacketType.DM_LOGIN_GRANTED, "grant");
    peer.SendCommand("ConfirmLogin");
    WaitUntil(() => Member(peer) != null, name + " in the group");
    return peer;
  }

  /// <summary>The test's host grants the engine's login request and takes its confirmation.</summary>
  private static void GrantJoin(EnginePeer host)
  {
    // The grant reuses the request's transaction id and lastCmd 5. userList holds the host as a
    // JSON string, not an object, the same shape the engine's own grant has in the hosted-group
    // test.
    DmTcpPacket request = host.WaitFor(p => p.CommandHeader.CmdType == (byte)DmPacketType.DM_LOGIN_REQUEST, "login request");
    JObject grant = new JObject
    {
      ["isOnline"] = false, ["reason"] = 2, ["isGranted"] = true,
      ["userList"] = new JArray(host.User(false).ToString(Formatting.None)),
    };
    host.Send((byte)DmPacketType.DM_LOGIN_GRANTED, grant.ToString(), request.CommandHeader.TransactionId, 5);
    host.WaitForCommand("ConfirmLogin");
  }

  private static UICmdStateTransition JoinHotspot(DmScannedUser user, string key)
  {
    // The engine reads the scanned user and the key from this dictionary under "user" and "pass".
    Dictionary<string, object> param = new Dictionary<string, object> { ["user"] = user, ["pass"] = key };
    return new UICmdStateTransition(StateID.HotSpotJoining, StateTransitionCause.UserJoinHot, param);
  }

  private static byte[] RandomBytes(int size)
  {
    byte[] b = new byte[size];
    new Random(size).NextBytes(b);
    return b;
  }

  [Fact]
  public void StartGoesThroughPreStartingToWlanReadyWithListenersUp()
  {
    // Entries are never cleared, so the first two are always from the fixture's Start, whatever
    // test ran before.
    var first = fx.Entered.Take(2).Select(e => e.State);
    Assert.Equal(new[] { StateID.PreStarting, StateID.WlanReady }, first);
    Assert.True(WlanManager.Instance.WlanListenerRunning);
    Assert.True(DmHttpServer.Instance.IsRunning);
    // A successful connect shows the group port is listening.
    using (TcpClient c = new TcpClient())
      c.Connect(IPAddress.Loopback, fx.TcpPort);
    Assert.Equal(fx.SaveDir, Eng.FileSavePath);
  }

  [Fact]
  public void HotspotStartsAndStopsOnTheUsersCommand()
  {
    ToWlanReady();
    int mark = fx.Mark();

    Eng.Execute(new UICmdStateTransition(StateID.AllStarting, StateTransitionCause.UserStartHoptSpot));
    WaitState(StateID.AllStarted);
    Assert.True(Eng.IsHotspotStarted);
    // The other PC must see the hotspot as secured and join it with the engine's key. It
    // disconnects at once so it does not stay joined.
    Assert.True(fx.OtherPc.Scan().Single(n => n.ssid == Eng.SsidName).securityEnabled);
    Assert.Equal(WifiConnectStatus.Connected, fx.OtherPc.Connect(Eng.SsidName, Eng.HotspotPwd));
    fx.OtherPc.Disconnect();
    WaitUntil(() => ConnectionStatusViewModel.Instance.ConnectionStatus == "HotSpot started", "the status");

    Eng.Execute(new UICmdStateTransition(StateID.HotSpotStoping, StateTransitionCause.UserStopHotSpot));
    fx.WaitEntered(mark, StateID.HotSpotStoping);
    WaitState(StateID.WlanReady);
    Assert.False(Eng.IsHotspotStarted);
    Assert.DoesNotContain(fx.OtherPc.Scan(), n => n.ssid == Eng.SsidName);
    // The status is expected to still read "HotSpot stopping..." after WlanReady is reached.
    Assert.Equal("HotSpot stopping...", ConnectionStatusViewModel.Instance.ConnectionStatus);
  }

  [Fact]
  public void HostedGroupAdmitsGrantedPeersAnswersHeartbeatsAndDropsSilentOrLeavingOnes()
  {
    StartHotspot();
    using (EnginePeer bob = Join("Bob"))
    using (EnginePeer alice = EnginePeer.Connect(NextIp(), fx.TcpPort, "Alice"))
    using (EnginePeer carol = EnginePeer.Connect(NextIp(), fx.TcpPort, "Carol"))
    {
      // An explicit transaction id, 4242, so the grant can be checked for echoing it.
      alice.Send((byte)DmPacketType.DM_LOGIN_REQUEST, alice.User(false).ToString(), 4242);
      DmTcpPacket request = fx.WaitLoginRequest(alice.Ip);
      Assert.Equal("Alice", new DmUserHandle(JObject.Parse(request.MetaData)).DecodedName);
      Eng.Execute(new UICmdLoginResponse(request, true));
      DmTcpPacket granted = alice.WaitFor(p => p.CommandHeader.CmdType == (byte)DmPacketType.DM_LOGIN_GRANTED, "grant");
      Assert.Equal(4242, granted.CommandHeader.TransactionId);
      JArray users = (JArray)EnginePeer.Body(granted)["userList"];
      // The first entry in the grant's user list is the host itself, at 127.0.0.1.
      Assert.Equal("127.0.0.1", (string)JObject.Parse((string)users[0])["ipaddr"]);
      // A granted peer is not yet a member until it confirms.
      Assert.Null(Member(alice));
      alice.SendCommand("ConfirmLogin");
      WaitUntil(() => Member(alice) != null, "Alice in the group");
      Assert.Equal(alice.Imei, Member(alice).UserProfile.Imei);

      alice.SendCommand("ClientHeartBeat");
      alice.WaitForCommand("HostHeartBeat");

      // Carol is denied; her confirmation anyway does not let her in.
      carol.Send((byte)DmPacketType.DM_LOGIN_REQUEST, carol.User(false).ToString());
      Eng.Execute(new UICmdLoginResponse(fx.WaitLoginRequest(carol.Ip), false));
      DmTcpPacket denied = carol.WaitFor(p => p.CommandHeader.CmdType == (byte)DmPacketType.DM_LOGIN_DENIED, "denial");
      // The denial carries reason 5; the later ConfirmLogin must not make the denied peer a
      // member.
      Assert.Equal(5, (int)EnginePeer.Body(denied)["reason"]);
      carol.SendCommand("ConfirmLogin");

      // Bob stays silent: after more than 4 missed 10 s ticks he is dropped, while Alice, who
      // keeps beating, stays and is told that Bob left.
      DateTime end = DateTime.UtcNow.AddSeconds(70), lastBeat = DateTime.UtcNow;
      while (Member(bob) != null)
      {
        Assert.True(DateTime.UtcNow < end, "Bob was not dropped");
        if (DateTime.UtcNow - lastBeat > TimeSpan.FromSeconds(5))
        {
          alice.SendCommand("ClientHeartBeat");
          lastBeat = DateTime.UtcNow;
        }
        Thread.Sleep(50);
      }
      WaitUntil(() => bob.Closed, "Bob's connection closed");
      // The remaining member must be sent a Logout whose commandContent names the dropped peer's
      // address.
      alice.WaitFor(p => IsCommand(p, "Logout") && (string)EnginePeer.Body(p)["commandContent"]["ipaddr"] == bob.Ip, "Bob's logout");
      Assert.NotNull(Member(alice));
      Assert.Null(Member(carol));

      alice.SendCommand("Logout");
      WaitUntil(() => Member(alice) == null, "Alice's logout");
    }
  }

  [Fact]
  public void EvictedMemberIsToldAndRemoved()
  {
    StartHotspot();
    using (EnginePeer dave = Join("Dave"))
    {
      // Eviction must both send DM_EVICT to the member and close its connection.
      Eng.Execute(new UICmdEvictUser(Member(dave)));

      dave.WaitFor(p => p.CommandHeader.CmdType == (byte)DmPacketType.DM_EVICT, "eviction");
      WaitUntil(() => Member(dave) == null && dave.Closed, "Dave removed and disconnected");
    }
  }

  [Fact]
  public void JoinedWlanGroupKeepsBeatingUntilTheHostLogsOut()
  {
    ToWlanReady();
    TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    listener.Start();
    try
    {
      // The invite points the engine at the test's listener, and Accept then takes the engine's
      // connection as the group host.
      DmWlanUser invite = new DmWlanUser { Nick = "Erin", Ip = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port };
      Eng.Execute(new UICmdStateTransition(StateID.WlanJoining, StateTransitionCause.UserJoinWlan, invite));
      using (EnginePeer erin = EnginePeer.Accept(listener, "Erin"))
      {
        GrantJoin(erin);
        WaitState(StateID.WlanJoined);
        Assert.Equal("Erin", DmUserHandleManager.Instance.RemoteHost.DecodedName);

        erin.SendCommand("HostHeartBeat");
        // After a HostHeartBeat from the host, the engine is expected to beat back within 15 s and
        // stay joined.
        erin.WaitForCommand("ClientHeartBeat", 15000);
        Assert.Equal(StateID.WlanJoined, Eng.GetCurrentState());

        erin.SendCommand("Logout");
        // A Logout from the host returns the engine to Idle. The engine answers with its own
        // Logout and clears RemoteHost.
        WaitState(StateID.Idle);
        erin.WaitForCommand("Logout");
        Assert.Null(DmUserHandleManager.Instance.RemoteHost);
      }
    }
    finally
    {
      listener.Stop();
    }
  }

  [Fact]
  public void JoiningHotspotNeedsItsKey()
  {
    ToWlanReady();
    TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    listener.Start();
    // The SSID carries the listener's port, so after the engine joins the network it connects to
    // this listener.
    string ssid = SSIDTranslator.GenerateSsid("Frank", NetworkManager.HotspotStaticIpSubnet, ((IPEndPoint)listener.LocalEndpoint).Port);
    string key = NetworkManager.Instance.GeneratePasswordFromSsid(ssid);
    // The other PC hosts the network with the derived key. A wrong key makes the engine's join
    // fail with JoinGroupKeyMismatch, and the host name is the state's argument.
    Assert.Equal(WifiHostStatus.Started, fx.OtherPc.StartHostedNetwork(ssid, key));
    try
    {
      DmScannedUser frank = new DmScannedUser { Name = "Frank", Ssid = ssid, ZssidInfo = SSIDTranslator.GenerateSsidInfo(ssid) };
      int mark = fx.Mark();
      Eng.Execute(JoinHotspot(frank, "not-the-key"));
      var failed = fx.WaitEntered(mark, StateID.Failed);
      Assert.Equal(StateTransitionCause.JoinGroupKeyMismatch, failed.Cause);
      Assert.Equal("Frank", failed.Var);

      Eng.Execute(JoinHotspot(frank, key));
      using (EnginePeer host = EnginePeer.Accept(listener, "Frank"))
      {
        GrantJoin(host);
        WaitState(StateID.HotSpotJoined);
        Assert.Equal(ssid, VirtualWifi.GetConnectedHotspot());

        host.SendCommand("Logout");
        WaitState(StateID.Idle);
      }
      // After leaving, the connected hotspot reads as an empty string, not null.
      WaitUntil(() => VirtualWifi.GetConnectedHotspot() == "", "the hotspot left");
    }
    finally
    {
      // Hosting stops even on failure, so later scans do not see this network.
      fx.OtherPc.StopHostedNetwork();
      listener.Stop();
    }
  }

  [Fact]
  public void BrowseListsHostedHotspotAndWlanUser()
  {
    ToWlanReady();
    // A second WLAN listener with its own settings file and ports, answering the scan as a free
    // user.
    IniFile georgeIni = new IniFile(Path.Combine(fx.Dir, "george.ini"));
    georgeIni.SetDisplayName("George");
    georgeIni.SetTcpPort(BuildTests.FreePort());
    georgeIni.SetWlanUdpPort(EngineFixture.FreeUdpPort());
    WlanManager george = new WlanManager(georgeIni);
    george.StartWlanListener();
    // Nothing listens on the port in this SSID; the hosted network alone makes that user appear as
    // INVITING.
    string ssid = SSIDTranslator.GenerateSsid("Hanna", NetworkManager.HotspotStaticIpSubnet, 8881);
    fx.OtherPc.StartHostedNetwork(ssid, "hanna-key-1");
    // Two listeners cannot share one UDP port on one machine, so the scan goes to George's port.
    int ourUdpPort = IniFile.Instance.GetWlanUdpPort();
    IniFile.Instance.SetWlanUdpPort(georgeIni.GetWlanUdpPort());
    try
    {
      BrowseNetworkViewModel.Instance.StartScan();
      // Scans may need several rounds, so both users are given up to 10 s.
      WaitUntil(() => BrowseNetworkViewModel.Instance.GetScanResult().Count(u => u.Name == "Hanna" || u.Name == "George") == 2,
        "both in the scan", 10000);

      DmScannedUser[] found = BrowseNetworkViewModel.Instance.GetScanResult();
      DmScannedUser hanna = found.Single(u => u.Name == "Hanna");
      Assert.Equal(DmScannedUser.UserType.INVITING, hanna.Type);
      Assert.Equal(ssid, hanna.Ssid);
      DmScannedUser g = found.Single(u => u.Name == "George");
      Assert.Equal(DmScannedUser.UserType.FREE, g.Type);
      Assert.Equal(georgeIni.GetTcpPort(), g.WlanUser.Port);
    }
    finally
    {
      // The engine's own UDP port is restored after the scan stops.
      BrowseNetworkViewModel.Instance.StopScan();
      IniFile.Instance.SetWlanUdpPort(ourUdpPort);
      george.StopWlanListener();
      fx.OtherPc.StopHostedNetwork();
    }
  }

  [Fact]
  public async Task SentFileIsOfferedToThePeerWhichDownloadsIt()
  {
    StartHotspot();
    string src = Path.Combine(fx.Dir, "report.pdf");
    File.WriteAllBytes(src, RandomBytes(200 * 1024));
    using (EnginePeer ivy = Join("Ivy"))
    {
      Eng.Execute(new UICmdSendFile(new[] { src }, Member(ivy)));

      JObject offer = ivy.WaitForFsp(DmFspMsg.Invite);
      Assert.Equal("report.pdf", (string)offer["name"]);
      // The proxy is disabled so the loopback URL is requested directly. The download sends the
      // peer's Imei in the device-id header.
      using (HttpClient http = new HttpClient(new HttpClientHandler { UseProxy = false }))
      {
        HttpRequestMessage get = new HttpRequestMessage(HttpMethod.Get, (string)offer["url"]);
        get.Headers.Add(DmTransferConsts.DeviceIdHeader, ivy.Imei);
        HttpResponseMessage response = await http.SendAsync(get);
        Assert.Equal(File.ReadAllBytes(src), await response.Content.ReadAsByteArrayAsync());
      }
    }
  }

  [Fact]
  public void SentFolderReachesThePeerAsOneOfferPerFile()
  {
    StartHotspot();
    string folder = Path.Combine(fx.Dir, "album");
    Directory.CreateDirectory(Path.Combine(folder, "empty"));
    File.WriteAllBytes(Path.Combine(folder, "a.txt"), RandomBytes(1000));
    File.WriteAllBytes(Path.Combine(folder, "b.pdf"), RandomBytes(2000));
    using (EnginePeer mia = Join("Mia"))
    {
      Eng.Execute(new UICmdSendDir(folder));

      DmTcpPacket invite = mia.WaitFor(p => p.CommandHeader.CmdType == (byte)DmCmdType.CMD_TYPE_COMMAND
        && (string)EnginePeer.Body(p)["MsgHdr"]["Method"] == DmFspMsg.Invite, "FSP INVITE");
      // The names are sorted so the check does not depend on the order of the offers; the empty
      // subfolder adds no offer.
      var names = EnginePeer.Body(invite)["MsgHdr"]["Contents"].Select(offer => (string)offer["name"]).OrderBy(n => n);
      Assert.Equal(new[] { "a.txt", "b.pdf" }, names);
      foreach (string nothing in new[] { Path.Combine(folder, "empty"), Path.Combine(folder, "missing") })
        Assert.False(UICmdDelegates.SendDir(new UICmdSendDir(nothing).Parameters));
    }
  }

  [Fact]
  public async Task SentBatchIsDoneOnTheSenderOnceThePeerFetchedEveryFile()
  {
    StartHotspot();
    string[] photos = Enumerable.Range(1, 4).Select(i => Path.Combine(fx.Dir, "photo" + i + ".jpg")).ToArray();
    foreach (string photo in photos)
      File.WriteAllBytes(photo, RandomBytes(40 * 1024));
    using (EnginePeer lou = Join("Lou"))
    {
      Eng.Execute(new UICmdSendFile(photos, Member(lou)));

      // Several files go out as one invite that is a directory, with its files under KeyFiles. The
      // sender's history entry is found by the same key.
      JObject batch = lou.WaitForFsp(DmFspMsg.Invite);
      Assert.True((bool)batch[DmTransferConsts.KeyIsDir]);
      DmTransferHistory sent = DmTransferHistoryManager.Instance.GetAll().Single(h => h.Key == (string)batch[DmTransferConsts.KeyKey]);
      JArray files = (JArray)batch[DmTransferConsts.KeyFiles];
      using (HttpClient http = new HttpClient(new HttpClientHandler { UseProxy = false }))
      {
        for (int i = 0; i < files.Count; i++)
        {
          Assert.NotEqual(TransferStatus.Done, sent.Status);
          HttpRequestMessage get = new HttpRequestMessage(HttpMethod.Get, (string)files[i][DmTransferConsts.KeyUrl]);
          get.Headers.Add(DmTransferConsts.DeviceIdHeader, lou.Imei);
          Assert.Equal(40 * 1024, (await (await http.SendAsync(get)).Content.ReadAsByteArrayAsync()).Length);
          // The count is expected to grow by one file per download. After the third it is 3 ×
          // 40960 = 122880 bytes. WaitUntil runs inside the iteration, so it reads the current i.
          WaitUntil(() => sent.TransferredSize == (i + 1) * 40 * 1024, "the bytes served counted");
        }
      }
      // The batch turns Done with progress 100 only after the fourth file is served.
      WaitUntil(() => sent.Status == TransferStatus.Done && sent.Progress == 100, "the batch done on the sender");
    }
  }

  [Fact]
  public void ReceivedFileIsSavedAndItsTransferPausedAndDeleted()
  {
    StartHotspot();
    using (EnginePeer jack = Join("Jack"))
    {
      byte[] data = RandomBytes(150 * 1024);
      // The peer serves the bytes over HTTP on its own address, and the engine downloads them into
      // the save folder.
      JObject offer = jack.Offer("song.mp3", data);
      jack.SendFsp(DmFspMsg.Invite, offer);

      DmTransferHistory h = null;
      // h is assigned inside the condition, so it holds the matching transfer once the wait ends.
      WaitUntil(() => (h = DmTransferHistoryManager.Instance.GetAll().FirstOrDefault(x => x.Key == (string)offer["key"])) != null
        && h.Status == TransferStatus.Done, "the download");
      Assert.Equal(data, File.ReadAllBytes(Path.Combine(fx.SaveDir, "song.mp3")));

      // Stopping a received transfer sends FILE_CANCEL_SENDING_REQUEST with its key. Deleting
      // sends FILE_CANCEL_REQUEST and removes it from the history.
      Eng.Execute(new UICmdTransfer(h, UICmdTransfer.CMD_STOP));
      JObject pause = jack.WaitForFsp(DmFspMsg.Message);
      Assert.Equal((int)XMessageId.FILE_CANCEL_SENDING_REQUEST, (int)pause["tm_msg_id"]);
      Assert.Equal(h.Key, (string)pause["tm_key"]);

      Eng.Execute(new UICmdTransfer(h, UICmdTransfer.CMD_DELETE));
      JObject delete = jack.WaitForFsp(DmFspMsg.Message);
      Assert.Equal((int)XMessageId.FILE_CANCEL_REQUEST, (int)delete["tm_msg_id"]);
      WaitUntil(() => !DmTransferHistoryManager.Instance.GetAll().Contains(h), "the transfer removed");
    }
  }

  [Fact]
  public void ChatGoesBothWays()
  {
    StartHotspot();
    using (EnginePeer kim = Join("Kim"))
    {
      UICmdSendChatMsg send = new UICmdSendChatMsg("hello Kim", DmChatTransferItem.TypeText, 0);
      Eng.Execute(send);
      DmTcpPacket chat = kim.WaitFor(p => p.CommandHeader.CmdType == (byte)DmPacketType.DM_CHAT, "chat");
      Assert.Equal("hello Kim", (string)EnginePeer.Body(chat)["chat"]["content"]);
      // Result turns true once the engine reports the chat as sent.
      WaitUntil(() => send.Result, "the send reported done");

      // Read before the answer, so chat calls from earlier tests do not satisfy the wait.
      int calls = fx.ChatCalls;
      JObject answer = new JObject { ["type"] = DmChatTransferItem.TypeText, ["subtype"] = 0, ["content"] = "hi back", ["from"] = kim.Ip };
      kim.Send((byte)DmPacketType.DM_CHAT, new JObject { ["chat"] = answer }.ToString());
      WaitUntil(() => fx.ChatCalls > calls, "ChatMessageDelegate");
      DmChatTransferItem last = DmChatTransferManager.Instance.ChatTransferHistoryList.Last();
      Assert.Equal("hi back", last.Content);
      Assert.Equal(TransferDirection.DIRECTION_RECEIVE, last.Direction);
    }
  }

  [Fact]
  public void BackupBindingRequestRaisesThePinEvent()
  {
    StartHotspot();
    List<AuthEventArgs> events = new List<AuthEventArgs>();
    string oldDb = DmBackupData.Instance.DbPath;
    DmBackupData.Instance.DbPath = Path.Combine(fx.Dir, "backup.db");
    // The certify center's handler is detached. The PIN event is expected through
    // onAuthEventHandler alone, and finally clears it and restores the database path.
    BackupManager.Instance.certifyCenter.RegServerEventHandler(null);
    BackupManager.Instance.onAuthEventHandler = (s, e) => { lock (events) events.Add(e); };
    try
    {
      using (EnginePeer lena = Join("Lena"))
      {
        lena.SendFsp(DmFspMsg.Message, new JObject { ["function"] = (int)XTransferFunc.FUNC_AUTH, ["id"] = lena.Imei, ["pin"] = "4821" });
        WaitUntil(() => { lock (events) return events.Count > 0; }, "the PIN event");
        Assert.Equal(AuthErrorCode.NO_ERROR, events[0].code);
        Assert.Equal(lena.Imei, events[0].id);

        // The user types the PIN the phone shows; the phone is told it is bound.
        BackupManager.Instance.certifyCenter.BindFrom(lena.Imei, "4821");
        Assert.Equal("ok", (string)lena.WaitForFsp(DmFspMsg.Message)["result"]);
      }
      // A backup from a device outside the group is answered, not dropped.
      using (EnginePeer otto = EnginePeer.Connect(NextIp(), fx.TcpPort, "Otto"))
      {
        // This peer is connected but never joined, yet its backup request still gets a not_authed
        // answer.
        otto.SendFsp(DmFspMsg.Message, new JObject { ["function"] = (int)XTransferFunc.FUNC_START_BACKUP, ["id"] = otto.Imei, ["platform"] = "Android" });
        Assert.Equal("not_authed", (string)otto.WaitForFsp(DmFspMsg.Message)["result"]);
      }
    }
    finally
    {
      BackupManager.Instance.onAuthEventHandler = null;
      DmBackupData.Instance.DbPath = oldDb;
      // Frees pooled connections that keep the test's database file open.
      Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
    }
  }

  /// <summary>
  /// A state whose worker signals Running, then blocks until Go is set, and counts each run.
  /// </summary>
  private sealed class BlockingState : State
  {
    public readonly ManualResetEventSlim Running = new ManualResetEventSlim(), Go = new ManualResetEventSlim();
    public int Runs;

    public BlockingState() : base(StateID.Idle, null)
    {
    }

    protected override void Worker_DoWork(StateTransitionCause cause, object var)
    {
      Running.Set();
      Go.Wait();
      Interlocked.Increment(ref Runs);
    }
  }

  [Fact]
  public void StateEntriesQueuedWhileTheWorkerIsBusyAllRun()
  {
    BlockingState busy = new BlockingState();
    // The first entry occupies the worker. The eight entries made while it is blocked must all run
    // afterwards, so the count reaches 1 + 8 = 9.
    busy.Entry(StateTransitionCause.EngineStart);
    Assert.True(busy.Running.Wait(EnginePeer.WaitMs));
    for (int i = 0; i < 8; i++)
      busy.Entry(StateTransitionCause.EngineStart);
    busy.Go.Set();
    WaitUntil(() => busy.Runs == 9, "every queued entry run");
  }

  [Fact]
  public void LocalUserNameAndPasswordReachTheNextHotspotAndTheGroup()
  {
    LocalUserViewModel me = LocalUserViewModel.Instance;
    string oldName = me.UserName, oldPassword = me.Password, oldSetting = IniFile.Instance.GetDisplayName();
    try
    {
      // Setting the view model's name and password is expected to write both into the settings.
      me.UserName = "Zoë 测试";
      me.Password = "secret-42";

      Assert.Equal("Zoë 测试", me.UserName);
      Assert.Equal("secret-42", me.Password);
      Assert.Equal("Zoë 测试", IniFile.Instance.GetDisplayName());
      Assert.Equal("secret-42", IniFile.Instance.GetHotspotPwd());

      // The name box writes the setting alone; the hotspot, its QR code and the handle follow.
      IniFile.Instance.SetDisplayName("Renamed");
      ToWlanReady();
      Eng.Execute(new UICmdStateTransition(StateID.AllStarting, StateTransitionCause.UserStartHoptSpot));
      WaitState(StateID.AllStarted);
      Assert.Equal("secret-42", Eng.HotspotPwd);
      Assert.Equal(WifiConnectStatus.Connected, fx.OtherPc.Connect(Eng.SsidName, "secret-42"));
      fx.OtherPc.Disconnect();
      // The display name is decoded back out of the new hotspot's SSID.
      Assert.Equal("Renamed", SSIDTranslator.GenerateSsidInfo(Eng.SsidName).displayName);
      Assert.Equal("Renamed", DmUserHandleManager.Instance.GetLocalUserByRemote("127.0.0.1").DecodedName);
      Eng.Execute(new UICmdStateTransition(StateID.HotSpotStoping, StateTransitionCause.UserStopHotSpot));
      WaitState(StateID.WlanReady);
    }
    finally
    {
      // The shared view model and settings are restored for the tests that follow.
      me.UserName = oldName;
      me.Password = oldPassword;
      IniFile.Instance.SetDisplayName(oldSetting);
    }
  }

  [Fact]
  public void SuspendStopsTheListenersAndResumeStartsAgain()
  {
    ToWlanReady();
    int mark = fx.Mark();

    // Suspend must stop the WLAN listener and the HTTP server and close the group port.
    Eng.Suspend();
    Assert.False(WlanManager.Instance.WlanListenerRunning);
    Assert.False(DmHttpServer.Instance.IsRunning);
    Assert.ThrowsAny<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, fx.TcpPort));

    Eng.Resume();
    // Resume reruns the start sequence, so PreStarting is entered again before WlanReady.
    fx.WaitEntered(mark, StateID.PreStarting);
    WaitState(StateID.WlanReady);
    Assert.True(WlanManager.Instance.WlanListenerRunning);
    Assert.True(DmHttpServer.Instance.IsRunning);
    using (TcpClient c = new TcpClient())
      c.Connect(IPAddress.Loopback, fx.TcpPort);
  }
}
