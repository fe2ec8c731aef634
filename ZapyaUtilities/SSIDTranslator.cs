using System;
using System.Globalization;
using System.Text;

namespace ZapyaUtilities
{
  /// <summary>What a hotspot SSID made by this program carries.</summary>
  public class ZSsidInfo
  {
    /// <summary>The host's display name; "" when the SSID was not made by this program.</summary>
    public string displayName = "";
    /// <summary>Third octet of the 192.168.x.y static-IP subnet; 0 for none.</summary>
    public int staticIpSubnet;
    /// <summary>The group's TCP port.</summary>
    public int port;
  }

  /// <summary>
  /// Makes and reads hotspot SSIDs: "ZP" + subnet (2 hex) + port (4 hex) + check (2 hex) + "_" +
  /// display name, at most 32 bytes of UTF-8.
  /// </summary>
  public static class SSIDTranslator
  {
    private const string Prefix = "ZP";
    private const int HeadLength = 11;
    private const int MaxSsidBytes = 32;

    public static string GenerateSsid(string displayName, int subnet, int port)
    {
      string body = (subnet & 0xff).ToString("X2") + (port & 0xffff).ToString("X4");
      string name = displayName ?? "";
      // The name is cut at a character boundary to keep the SSID within 32 bytes.
      while (Encoding.UTF8.GetByteCount(name) > MaxSsidBytes - HeadLength)
        name = name.Substring(0, char.IsLowSurrogate(name[name.Length - 1]) && name.Length > 1 ? name.Length - 2 : name.Length - 1);
      return Prefix + body + Check(body + name).ToString("X2") + "_" + name;
    }

    public static ZSsidInfo GenerateSsidInfo(string ssid)
    {
      ZSsidInfo info = new ZSsidInfo();
      if (ssid == null || ssid.Length <= HeadLength || !ssid.StartsWith(Prefix, StringComparison.Ordinal) || ssid[HeadLength - 1] != '_')
        return info;
      int subnet, port, check;
      string name = ssid.Substring(HeadLength);
      if (!int.TryParse(ssid.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out subnet)
        || !int.TryParse(ssid.Substring(4, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out port)
        || !int.TryParse(ssid.Substring(8, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out check)
        || check != Check(ssid.Substring(2, 6) + name))
        return info;
      info.displayName = name;
      info.staticIpSubnet = subnet;
      info.port = port;
      return info;
    }

    private static int Check(string text)
    {
      int sum = 0x5a;
      foreach (byte b in Encoding.UTF8.GetBytes(text))
        sum = (sum * 31 + b) & 0xff;
      return sum;
    }
  }
}
