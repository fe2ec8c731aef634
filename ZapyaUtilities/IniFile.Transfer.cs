/*
 * Stores the file HTTP server's port in the Transfer section, reading it back with a fallback to
 * the default whenever the stored text is missing, not an integer, or outside 0 to 65535.
 */
using System.Globalization;

namespace ZapyaUtilities
{
  public partial class IniFile
  {
    private const string TransferSection = "Transfer";
    private const string HttpPortKey = "HttpPort";

    /// <summary>The port the file HTTP server listens on (9876 unless set).</summary>
    public int GetHttpPort()
    {
      int port;
      string value = ReadValue(TransferSection, HttpPortKey, "");
      // Unlike GetTcpPort, a stored 0 passes this check and is returned, while "70000" falls back
      // to the default.
      if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out port) && port >= 0 && port <= 65535)
        return port;
      return DmTransferConsts.DefaultHttpPort;
    }

    public void SetHttpPort(int port)
    {
      WriteValue(TransferSection, HttpPortKey, port.ToString(CultureInfo.InvariantCulture));
    }
  }
}
