using System;
using System.Reflection;

namespace ZapyaUtilities
{
  /// <summary>Helpers for requesting files from a peer's HTTP server.</summary>
  public class DmHttpClient
  {
    /// <summary>
    /// Keeps escaped dots and slashes ("%2E", "%2F") of uri escaped when it is sent. Older .NET
    /// Framework versions unescape them, which would change a file name that holds them. Runtimes
    /// that already keep them escaped have no such flags and are left alone.
    /// </summary>
    public static void LeaveDotsAndSlashesEscaped(Uri uri)
    {
      if (uri == null)
        return;
      try
      {
        FieldInfo flagsField = typeof(Uri).GetField("m_Flags", BindingFlags.Instance | BindingFlags.NonPublic);
        if (flagsField == null || flagsField.FieldType != typeof(ulong))
          return;
        // Reading PathAndQuery makes the Uri parse itself first, so the flags are final.
        string unused = uri.PathAndQuery;
        ulong flags = (ulong)flagsField.GetValue(uri);
        // PathNotCanonical (0x10) and QueryNotCanonical (0x20) make the Uri rewrite those parts.
        flags &= ~(ulong)0x30;
        flagsField.SetValue(uri, flags);
      }
      catch (Exception e)
      {
        loggers.loger.Instance.Warn("LeaveDotsAndSlashesEscaped: " + e.Message);
      }
    }
  }
}
