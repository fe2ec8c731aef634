using Stubs;

namespace ZapyaUtilities
{
  public static partial class Utilities
  {
    /// <summary>True when the named Windows service runs (asked of the service host).</summary>
    public static bool IsServiceRunning(string serviceName)
    {
      return ServiceHost.IsRunning(serviceName);
    }

    /// <summary>Starts the named service; true when it runs afterwards.</summary>
    public static bool StartService(string serviceName)
    {
      try
      {
        ServiceHost.Start(serviceName);
      }
      catch (System.Exception e)
      {
        loggers.loger.Instance.Error("StartService " + serviceName + ": " + e.Message);
      }
      return ServiceHost.IsRunning(serviceName);
    }

    /// <summary>True when a competing hotspot program runs on this machine.</summary>
    public static bool IsOpponentRunning()
    {
      return ServiceHost.IsCompetingHotspotRunning();
    }
  }
}
