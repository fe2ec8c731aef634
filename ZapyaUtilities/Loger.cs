using System;
using System.IO;

namespace loggers
{
  /// <summary>
  /// The program's leveled text logger. One instance a process, writing to
  /// &lt;LocalApplicationData&gt;/Zapya/log/&lt;appName&gt;.log; it is called from the state thread,
  /// timer threads and pool threads, so every write is locked.
  /// </summary>
  public class loger
  {
    private const string DefaultAppName = "Zapya";
    private static loger instance;
    private static readonly object instanceLock = new object();
    private readonly object writeLock = new object();

    public string LogFilePath { get; private set; }

    private loger(string appName)
    {
      string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zapya", "log");
      Directory.CreateDirectory(dir);
      LogFilePath = Path.Combine(dir, appName + ".log");
    }

    /// <summary>
    /// Names the log file after appName. The engine and GalriVik never call it and log under the
    /// default name; the second argument is not used.
    /// </summary>
    public static void CreateInstance(string appName, object x)
    {
      lock (instanceLock)
      {
        instance = new loger(string.IsNullOrEmpty(appName) ? DefaultAppName : appName);
      }
    }

    public static loger Instance
    {
      get
      {
        lock (instanceLock)
        {
          if (instance == null)
            instance = new loger(DefaultAppName);
          return instance;
        }
      }
    }

    public void Debug(string message) { Write("DEBUG", message); }

    public void Info(string message) { Write("INFO", message); }

    public void Warn(string message) { Write("WARN", message); }

    public void Error(string message) { Write("ERROR", message); }

    private void Write(string level, string message)
    {
      string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, level, message, Environment.NewLine);
      lock (writeLock)
      {
        try
        {
          File.AppendAllText(LogFilePath, line);
        }
        catch (IOException)
        {
          // A log line that cannot be written is dropped; logging must not break its caller.
        }
      }
    }
  }
}
