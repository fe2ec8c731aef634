using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ZapyaUtilities
{
  public partial class IniFile
  {
    /// <summary>The UDP port of the WLAN discovery listener when the settings name none.</summary>
    public const int DefaultWlanUdpPort = 8882;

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

    /// <summary>
    /// Where a WLAN scan sends its broadcast. Unset, it is the limited broadcast address, or this
    /// machine (127.0.0.1) when no interface but loopback is up.
    /// </summary>
    public string GetWlanBroadcastAddress()
    {
      string value = ReadValue(WifiSection, "BroadcastAddress", "");
      IPAddress ip;
      if (IPAddress.TryParse(value, out ip))
        return value;
      return HasNonLoopbackIPv4() ? IPAddress.Broadcast.ToString() : IPAddress.Loopback.ToString();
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

    private static bool HasNonLoopbackIPv4()
    {
      try
      {
        foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
        {
          if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
            continue;
          foreach (UnicastIPAddressInformation a in ni.GetIPProperties().UnicastAddresses)
            if (a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address))
              return true;
        }
      }
      catch (NetworkInformationException)
      {
      }
      return false;
    }
  }
}
