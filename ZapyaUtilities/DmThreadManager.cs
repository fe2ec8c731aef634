using System;
using ZapyaUtilities.ApiClient;

namespace ZapyaUtilities
{
  /// <summary>Stops the program's background work at exit.</summary>
  public class DmThreadManager
  {
    private static readonly Lazy<DmThreadManager> instance = new Lazy<DmThreadManager>(() => new DmThreadManager());

    public static DmThreadManager Instance
    {
      get { return instance.Value; }
    }

    private DmThreadManager()
    {
    }

    /// <summary>
    /// Stops the group's TCP listener, the WLAN listener, the HTTP file server, every download
    /// and the web request queue. Each stop runs even when another fails.
    /// </summary>
    public void KillAll()
    {
      Stop("TCP listener", () => NetworkManager.Instance.StopTcpListening());
      Stop("WLAN listener", () => WlanManager.Instance.StopWlanListener());
      Stop("HTTP server", () => DmHttpServer.Instance.StopServer());
      Stop("transfers", () => DmTransferManager.Instance.DisconnectAllTask());
      Stop("request queue", () => RequestManager.Instance.StopRequestTask());
    }

    private static void Stop(string what, Action stop)
    {
      try
      {
        stop();
      }
      catch (Exception e)
      {
        loggers.loger.Instance.Error("KillAll: stopping " + what + " failed, " + e.Message);
      }
    }
  }
}
