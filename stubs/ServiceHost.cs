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
    private static readonly object fileLock = new object();

    private static string Folder
    {
      get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zapya", "services"); }
    }

    private static string MarkerPath(string serviceName)
    {
      if (string.IsNullOrEmpty(serviceName) || serviceName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        throw new ArgumentException("bad service name: " + serviceName);
      return Path.Combine(Folder, serviceName + ".running");
    }

    public static bool IsRunning(string serviceName)
    {
      lock (fileLock)
      {
        try
        {
          return File.Exists(MarkerPath(serviceName));
        }
        catch (ArgumentException)
        {
          return false;
        }
      }
    }

    /// <summary>Makes the named service run.</summary>
    public static void Start(string serviceName)
    {
      lock (fileLock)
      {
        string path = MarkerPath(serviceName);
        Directory.CreateDirectory(Folder);
        File.WriteAllText(path, DateTime.UtcNow.ToString("o"));
      }
    }

    public static bool IsCompetingHotspotRunning()
    {
      return false;
    }
  }
}
