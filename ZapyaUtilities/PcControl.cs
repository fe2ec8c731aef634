using System;
using Newtonsoft.Json.Linq;
using loggers;
using Stubs;

namespace ZapyaUtilities
{
  /// <summary>
  /// The PC control commands a device sends (FSP MESSAGE, "function" 13001):
  /// {"function":13001,"cmd":"keep_awake","enable":true|false} keeps the PC and its display awake
  /// or lets them sleep again; {"function":13001,"cmd":"shutdown","delay":seconds} schedules a
  /// shutdown (100 s when no delay is given); {"function":13001,"cmd":"cancel_shutdown"} cancels it.
  /// </summary>
  public static class PcControl
  {
    private const string CMD_KEEP_AWAKE = "keep_awake";
    private const string CMD_SHUTDOWN = "shutdown";
    private const string CMD_CANCEL_SHUTDOWN = "cancel_shutdown";

    /// <summary>The shutdown delay when the command gives none, as the UI's own shutdown uses.</summary>
    private const int DefaultShutdownDelay = 100;

    public static void HandleControlCmd(JObject content)
    {
      string cmd = ((string)content["cmd"] ?? "").Trim().ToLowerInvariant();
      switch (cmd)
      {
        case CMD_KEEP_AWAKE:
          {
            JToken enable = content["enable"];
            OsHost.SetKeepAwake(enable == null || (bool)enable);
            break;
          }
        case CMD_SHUTDOWN:
          {
            JToken delay = content["delay"];
            OsHost.Shutdown(delay == null ? DefaultShutdownDelay : Math.Max(0, (int)delay));
            break;
          }
        case CMD_CANCEL_SHUTDOWN:
          OsHost.CancelShutdown();
          break;
        default:
          loger.Instance.Info("unknown pc control command: " + cmd);
          break;
      }
    }
  }
}
