// Stands in for the Windows service control manager (the "ZapyaService" hotspot service) and for
// the check of the process list for a competing hotspot program. A started service is kept as a
// marker file under the user's local application data, so every process of the machine (the
// engine, the app's dialogs) sees it running. No competing program runs here.
using System;
using System.IO;

namespace Stubs
{
  public static class ServiceHost
  {
    private static string Folder
    {
      get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zapya", "services"); }
    }

    public static bool IsRunning(string serviceName)
    {
      return File.Exists(Path.Combine(Folder, serviceName + ".running"));
    }

    /// <summary>Makes the named service run.</summary>
    public static void Start(string serviceName)
    {
      Directory.CreateDirectory(Folder);
      File.WriteAllText(Path.Combine(Folder, serviceName + ".running"), DateTime.UtcNow.ToString("o"));
    }

    public static bool IsCompetingHotspotRunning()
    {
      return false;
    }
  }
}
