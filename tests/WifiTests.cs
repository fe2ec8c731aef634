/*
 * Tests cover hotspot SSID encoding, joining a hosted network through simulated adapters with
 * recovery afterwards, and WLAN UDP discovery and invitations between two WlanManager instances in
 * one process. The simulated adapters in a test share one temp file path, and each simulated PC
 * gets its own IniFile in a temp directory. Shared singletons (IniFile.Instance,
 * VirtualWifi.Adapter) are reset in finally blocks. Asynchronous results are awaited for at most
 * WaitMs.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NativeWifi;
using Xunit;
using ZapyaUtilities;

public class WifiTests
{
  /// <summary>
  /// Bounds each wait on an event, so a missing packet fails the test instead of hanging it.
  /// </summary>
  private const int WaitMs = 5000;

  /// <summary>
  /// Binding to port 0 lets the system pick a free port, which is read back and then released when
  /// the client is disposed.
  /// </summary>
  private static int FreeUdpPort()
  {
    using (UdpClient u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
      return ((IPEndPoint)u.Client.LocalEndPoint).Port;
  }

  /// <summary>Settings of another PC: its own file, name and TCP port; scans go to this machine.</summary>
  private static IniFile OtherPc(string dir, string name, int tcpPort, int udpPort)
  {
    IniFile ini = new IniFile(Path.Combine(dir, name + ".ini"));
    ini.SetDisplayName(name);
    // The TCP port tells the simulated PCs apart in results, while the UDP port is what the
    // listener binds and the scanner sends to.
    ini.SetTcpPort(tcpPort);
    ini.SetWlanUdpPort(udpPort);
    ini.SetWlanBroadcastAddress("127.0.0.1");
    return ini;
  }

  private static string TempDir()
  {
    string dir = Path.Combine(Path.GetTempPath(), "wifitests-" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(dir);
    return dir;
  }

  [Fact]
  public void HotspotSsidCarriesNamePortAndSubnet()
  {
    // The global settings instance is changed here, so the old name and port are saved and
    // restored in finally.
    IniFile ini = IniFile.Instance;
    string oldName = ini.GetDisplayName();
    int oldPort = ini.GetTcpPort();
    try
    {
      ini.SetDisplayName("Alice PC");
      ini.SetTcpPort(9123);
      string ssid = NetworkManager.Instance.GenerateHotspotSSID();
      ZSsidInfo info = SSIDTranslator.GenerateSsidInfo(ssid);
      Assert.Equal("Alice PC", info.displayName);
      Assert.Equal(9123, info.port);
      Assert.Equal(NetworkManager.HotspotStaticIpSubnet, info.staticIpSubnet);
      // An SSID that is not in the generated format yields an empty display name.
      Assert.Equal("", SSIDTranslator.GenerateSsidInfo("CoffeeShop-5G").displayName);
    }
    finally
    {
      ini.SetDisplayName(oldName);
      ini.SetTcpPort(oldPort);
    }
  }

  [Fact]
  public void JoiningHotspotChecksKeyAndRecoveryReturnsToEarlierNetwork()
  {
    string dir = TempDir();
    // All three adapters are built on the same file path, so a network one of them hosts can be
    // seen and joined by the others.
    string air = Path.Combine(dir, "air.txt");
    WifiAdapter home = new WifiAdapter(air);
    WifiAdapter otherPc = new WifiAdapter(air);
    WifiAdapter ours = new WifiAdapter(air);
    // Makes VirtualWifi act through our adapter. It is set back to null before the hosted networks
    // are stopped.
    VirtualWifi.Adapter = ours;
    try
    {
      Assert.Equal(WifiHostStatus.Started, home.StartHostedNetwork("HomeNet", "home-key-1"));
      Assert.Equal(VirtualWifi.ConnectResult.COMPLETED,
        VirtualWifi.ConnectToWifi(NetworkManager.Instance.GetHotspotStruct("HomeNet"), "home-key-1"));
      // Saves the HomeNet connection as the state that recovery must return to.
      RecoveryPoint.Instance.SaveConnectionStatus();

      string ssid = SSIDTranslator.GenerateSsid("Bob", 137, 8881);
      // The key is computed from the SSID alone, so the joining side can derive the same value the
      // host used.
      string key = NetworkManager.Instance.GeneratePasswordFromSsid(ssid);
      Assert.Equal(WifiHostStatus.Started, otherPc.StartHostedNetwork(ssid, key));
      Wlan.WlanAvailableNetwork net = NetworkManager.Instance.GetHotspotStruct(ssid);
      Assert.True(net.securityEnabled);

      // A wrong key must be rejected with KEY_MISMATCH before the right key completes the
      // connection.
      Assert.Equal(VirtualWifi.ConnectResult.KEY_MISMATCH, VirtualWifi.ConnectToWifi(net, "wrong-key"));
      Assert.Equal(VirtualWifi.ConnectResult.COMPLETED, VirtualWifi.ConnectToWifi(net, key));
      Assert.Equal(ssid, VirtualWifi.GetConnectedHotspot());
      RecoveryPoint.Instance.SaveZapyaAp(ssid);

      // Recovery must leave the hotspot saved above and reconnect to HomeNet.
      RecoveryPoint.Instance.RecoverConnectionStatusSync();
      Assert.Equal("HomeNet", VirtualWifi.GetConnectedHotspot());
    }
    finally
    {
      VirtualWifi.Adapter = null;
      home.StopHostedNetwork();
      otherPc.StopHostedNetwork();
      Directory.Delete(dir, true);
    }
  }

  [Fact]
  public void WlanScanFindsListenerOnAnotherPort()
  {
    string dir = TempDir();
    int udpPort = FreeUdpPort();
    // Both managers share udpPort, so the scanner's packets reach the listener. Their TCP ports
    // 7001 and 7002 tell them apart.
    WlanManager listener = new WlanManager(OtherPc(dir, "Listener", 7001, udpPort));
    WlanManager scanner = new WlanManager(OtherPc(dir, "Scanner", 7002, udpPort));
    listener.StartWlanListener();
    try
    {
      Assert.True(listener.WlanListenerRunning);
      ManualResetEventSlim found = new ManualResetEventSlim();
      scanner.StartWlanScan(r => { if (r == WlanManager.WlanUserScanResult.SUCCESS) found.Set(); });
      Assert.True(found.Wait(WaitMs));
      scanner.StopWlanScan();
      // Scan results collect in a shared singleton. Single requires exactly one entry named
      // Listener.
      DmWlanUser user = DmWlanUserManager.Instance.GetUsers().Single(u => u.Nick == "Listener");
      Assert.Equal("127.0.0.1", user.Ip);
      Assert.Equal(7001, user.Port);
      Assert.Equal(udpPort, user.UdpPort);
      // Both managers run on this machine, so the reported IMEI is the local one.
      Assert.Equal(Utilities.GetImei(), user.Imei);
    }
    finally
    {
      // This runs again after the stop in the try block, so StopWlanScan must tolerate being
      // called twice.
      scanner.StopWlanScan();
      listener.StopWlanListener();
      Directory.Delete(dir, true);
    }
  }

  [Fact]
  public void InviteRaisesAcceptWlanInviteWithInviter()
  {
    string dir = TempDir();
    int udpPort = FreeUdpPort();
    WlanManager invitee = new WlanManager(OtherPc(dir, "Invitee", 7003, udpPort));
    // The inviter gets its own free UDP port, separate from the invitee's.
    WlanManager inviter = new WlanManager(OtherPc(dir, "Inviter", 7004, FreeUdpPort()));
    DmWlanUser host = null;
    ManualResetEventSlim got = new ManualResetEventSlim();
    invitee.AcceptWlanInvite += (s, e) => { host = e.Host; got.Set(); };
    invitee.StartWlanListener();
    try
    {
      // The target user needs only an IP and a UDP port to receive the invite.
      inviter.SendInvitePacket(DmOpCode.WLAN_INVITE, new DmWlanUser { Ip = "127.0.0.1", UdpPort = udpPort });
      Assert.True(got.Wait(WaitMs));
      // The host details come from the inviter's settings: its name and TCP port 7004.
      Assert.Equal("Inviter", host.Nick);
      Assert.Equal("127.0.0.1", host.Ip);
      Assert.Equal(7004, host.Port);
    }
    finally
    {
      invitee.StopWlanListener();
      Directory.Delete(dir, true);
    }
  }
}
