// Stands in for the operating system's power control: the Windows calls GalriVik's SystemTools makes
// (SetThreadExecutionState to keep the PC and display awake, and "shutdown /s /t N" to schedule a
// shutdown). This stand-in only records each call, so nothing is switched on the machine that runs it.
using System.Collections.Concurrent;

namespace Stubs
{
  public static class OsHost
  {
    /// <summary>The calls made so far, e.g. "keepawake:on", "shutdown:100".</summary>
    public static readonly ConcurrentQueue<string> Calls = new ConcurrentQueue<string>();

    /// <summary>true keeps the system and the display awake; false lets them sleep again.</summary>
    public static void SetKeepAwake(bool on)
    {
      Calls.Enqueue(on ? "keepawake:on" : "keepawake:off");
    }

    /// <summary>Schedules a shutdown after delaySeconds.</summary>
    public static void Shutdown(int delaySeconds)
    {
      Calls.Enqueue("shutdown:" + delaySeconds);
    }

    /// <summary>Cancels a scheduled shutdown ("shutdown /a").</summary>
    public static void CancelShutdown()
    {
      Calls.Enqueue("shutdown:cancel");
    }
  }
}
