// Stands in for the operating system's power control: the Windows calls GalriVik's SystemTools makes
// (SetThreadExecutionState to keep the PC and display awake, and "shutdown /s /t N" to schedule a
// shutdown). This stand-in only records each call, so nothing is switched on the machine that runs it.
using System.Collections.Generic;

namespace Stubs
{
  public static class OsHost
  {
    private static readonly object sync = new object();
    private static readonly List<string> calls = new List<string>();

    /// <summary>Whether the PC is being kept awake (the last SetKeepAwake).</summary>
    public static bool KeepAwake { get; private set; }

    /// <summary>The calls made so far, e.g. "keepawake:on", "shutdown:100".</summary>
    public static IList<string> Calls
    {
      get
      {
        lock (sync)
          return calls.ToArray();
      }
    }

    /// <summary>true keeps the system and the display awake; false lets them sleep again.</summary>
    public static void SetKeepAwake(bool on)
    {
      lock (sync)
      {
        KeepAwake = on;
        calls.Add(on ? "keepawake:on" : "keepawake:off");
      }
    }

    /// <summary>Schedules a shutdown after delaySeconds.</summary>
    public static void Shutdown(int delaySeconds)
    {
      lock (sync)
        calls.Add("shutdown:" + delaySeconds);
    }

    /// <summary>Cancels a scheduled shutdown ("shutdown /a").</summary>
    public static void CancelShutdown()
    {
      lock (sync)
        calls.Add("shutdown:cancel");
    }
  }
}
