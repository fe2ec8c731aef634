using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ZapyaUtilities
{
  /// <summary>
  /// This PC's local addresses, read from the machine's network interfaces. The core picks the
  /// local address that faces a remote one; the Wi-Fi addresses are in LocalIpManager.Wifi.cs.
  /// </summary>
  public partial class LocalIpManager
  {
    private static readonly Lazy<LocalIpManager> instance = new Lazy<LocalIpManager>(() => new LocalIpManager());

    public static LocalIpManager Instance
    {
      get { return instance.Value; }
    }

    private LocalIpManager()
    {
    }

    /// <summary>The local IPv4 address (dotted text) that reaches remoteIp, or null when none does.</summary>
    public string ChooseLocalIpByRemote(string remoteIp)
    {
      IPAddress remote;
      if (string.IsNullOrEmpty(remoteIp) || !IPAddress.TryParse(remoteIp, out remote))
        return null;
      IPAddress local = ChooseLocalIpByRemote(remote);
      return local == null ? null : local.ToString();
    }

    /// <summary>
    /// The local IPv4 address that reaches remoteIp: loopback for a loopback address; else the
    /// address of the interface whose subnet holds remoteIp; else the address the system routes
    /// from toward it. Null when none.
    /// </summary>
    public IPAddress ChooseLocalIpByRemote(IPAddress remoteIp)
    {
      if (remoteIp.IsIPv4MappedToIPv6)
        remoteIp = remoteIp.MapToIPv4();
      if (remoteIp.AddressFamily != AddressFamily.InterNetwork)
        return null;
      if (IPAddress.IsLoopback(remoteIp))
        return IPAddress.Loopback;

      IPAddress onSubnet = FindOnSubnet(remoteIp);
      if (onSubnet != null)
        return onSubnet;
      return RoutedSource(remoteIp);
    }

    private static IPAddress FindOnSubnet(IPAddress remote)
    {
      uint r = Utilities.IPGen(remote);
      try
      {
        foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
        {
          if (ni.OperationalStatus != OperationalStatus.Up && ni.OperationalStatus != OperationalStatus.Unknown)
            continue;
          foreach (UnicastIPAddressInformation ua in ni.GetIPProperties().UnicastAddresses)
          {
            if (ua.Address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(ua.Address))
              continue;
            uint mask = MaskOf(ua);
            if (mask != 0 && (Utilities.IPGen(ua.Address) & mask) == (r & mask))
              return ua.Address;
          }
        }
      }
      catch (NetworkInformationException e)
      {
        loggers.loger.Instance.Error("LocalIpManager: " + e.Message);
      }
      return null;
    }

    private static uint MaskOf(UnicastIPAddressInformation ua)
    {
      return ua.IPv4Mask == null ? 0 : Utilities.IPGen(ua.IPv4Mask);
    }

    /// <summary>The source address the system picks toward remote (a UDP connect sends nothing).</summary>
    private static IPAddress RoutedSource(IPAddress remote)
    {
      try
      {
        using (Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
        {
          s.Connect(new IPEndPoint(remote, 9));
          IPAddress local = ((IPEndPoint)s.LocalEndPoint).Address;
          return local.Equals(IPAddress.Any) ? null : local;
        }
      }
      catch (SocketException)
      {
        return null;
      }
    }
  }
}
