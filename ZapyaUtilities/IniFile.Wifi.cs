using System.Net;

namespace ZapyaUtilities
{
  public partial class IniFile
  {
    /// <summary>The UDP port of the WLAN discovery listener when the settings name none.</summary>
    private const int DefaultWlanUdpPort = 8882;

    private const string WifiSection = "Wifi";

    /// <summary>The UDP port the WLAN listener binds and scans and invites are sent to.</summary>
    public int GetWlanUdpPort()
    {
      int port;
      if (int.TryParse(ReadValue(WifiSection, "UdpPort", ""), out port) && port > 0 && port < 65536)
        return port;
      return DefaultWlanUdpPort;
    }

    public void SetWlanUdpPort(int port)
    {
      WriteValue(WifiSection, "UdpPort", port.ToString());
    }

    /// <summary>Where a WLAN scan sends its broadcast; unset, the limited broadcast address.</summary>
    public string GetWlanBroadcastAddress()
    {
      string value = ReadValue(WifiSection, "BroadcastAddress", "");
      IPAddress ip;
      return IPAddress.TryParse(value, out ip) ? value : IPAddress.Broadcast.ToString();
    }

    public void SetWlanBroadcastAddress(string address)
    {
      WriteValue(WifiSection, "BroadcastAddress", address);
    }

    /// <summary>Whether the Wi-Fi adapter is present and enabled (default yes).</summary>
    public bool IsWifiAdapterPresent()
    {
      return ReadValue(WifiSection, "AdapterPresent", "1") != "0";
    }

    public void SetWifiAdapterPresent(bool present)
    {
      WriteValue(WifiSection, "AdapterPresent", present ? "1" : "0");
    }
  }
}
