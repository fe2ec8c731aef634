/*
 * Checks the logger and the command channel. Log lines must carry their level tag. A command sent
 * to the manager's own port on loopback must reach CmdReceived, and a send to an unused port must
 * throw. FreePort is also used by the other test classes.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using loggers;
using TransCmd;
using Xunit;

public class BuildTests
{
  [Fact]
  public void LoggerWritesLeveledLines()
  {
    loger.Instance.Info("info line " + Guid.NewGuid());
    // A Guid in each marker keeps lines left in the log file by earlier runs from matching.
    string marker = "error line " + Guid.NewGuid();
    loger.Instance.Error(marker);
    string[] lines = File.ReadAllLines(loger.Instance.LogFilePath);
    Assert.Contains(lines, l => l.Contains("[ERROR] " + marker));
    Assert.Contains(lines, l => l.Contains("[INFO] info line"));
  }

  [Fact]
  public void CommandReachesListeningManager()
  {
    int port = FreePort();
    TransCmdManager.CreateInstance(port);
    TransCmdManager manager = TransCmdManager.Instance;
    var got = new ManualResetEventSlim();
    TransCmdType type = 0;
    string data = null;
    // The handler runs on the server's side, so it records the values and then sets the event.
    // Wait(5000) bounds the test.
    manager.CmdReceived += (t, d) => { type = t; data = d; got.Set(); };
    manager.StartCmdServer();
    try
    {
      manager.SendCmdToRemote(port, TransCmdType.CMD_TYPE_NOTIFY, "close window");
      Assert.True(got.Wait(5000));
      Assert.Equal(TransCmdType.CMD_TYPE_NOTIFY, type);
      Assert.Equal("close window", data);
    }
    finally
    {
      manager.StopCmdServer();
    }
  }

  [Fact]
  public void SendingToClosedPortThrows()
  {
    TransCmdManager.CreateInstance(FreePort());
    // The second FreePort gives a port whose listener is already stopped, so the connect is
    // refused.
    Assert.ThrowsAny<SocketException>(() => TransCmdManager.Instance.SendCmdToRemote(FreePort(), TransCmdType.TAC_Shuttdown, "close window"));
  }

  internal static int FreePort()
  {
    // Port 0 lets the system pick a free port. The listener is stopped at once, so the port is
    // free again but not reserved.
    var l = new TcpListener(IPAddress.Loopback, 0);
    l.Start();
    int port = ((IPEndPoint)l.LocalEndpoint).Port;
    l.Stop();
    return port;
  }
}
