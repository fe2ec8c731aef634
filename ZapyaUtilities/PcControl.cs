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
    public const string CMD_KEEP_AWAKE = "keep_awake";
    public const string CMD_SHUTDOWN = "shutdown";
    public const string CMD_CANCEL_SHUTDOWN = "cancel_shutdown";

    /// <summary>The shutdown delay when the command gives none, as the UI's own shutdown uses.</summary>
    public const int DefaultShutdownDelay = 100;

    public static void HandleControlCmd(JObject content)
    {
      if (content == null)
        return;
      string cmd = ((string)content["cmd"] ?? "").Trim().ToLowerInvariant();
      try
      {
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
              int seconds = delay == null ? DefaultShutdownDelay : Math.Max(0, (int)delay);
              OsHost.Shutdown(seconds);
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
      catch (Exception ex)
      {
        loger.Instance.Error("pc control command failed: " + ex.Message);
      }
    }
  }
}
