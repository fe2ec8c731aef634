namespace ZapyaUtilities
{
  public partial class IniFile
  {
    /// <summary>The group's TCP port when the settings name none.</summary>
    private const int DefaultTcpPort = 8881;

    private const string NetworkSection = "Network";

    /// <summary>The port the group's TCP listener uses.</summary>
    public int GetTcpPort()
    {
      int port;
      if (int.TryParse(ReadValue(NetworkSection, "TcpPort", ""), out port) && port > 0 && port < 65536)
        return port;
      return DefaultTcpPort;
    }

    public void SetTcpPort(int port)
    {
      WriteValue(NetworkSection, "TcpPort", port.ToString());
    }
  }
}
