using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;

namespace ZapyaUtilities
{
  /// <summary>Small platform and protocol helpers.</summary>
  public static partial class Utilities
  {
    private static readonly object imeiLock = new object();

    /// <summary>
    /// The digits of the "6.2" name encoding: 0-9, A-Z, a-z. A display name travels in the
    /// protocol (the "handle" of a user) as the UTF-8 bytes of the name read as one big-endian
    /// number written in base 62 with these digits; each leading zero byte is written as one
    /// leading '0'. "" encodes to "".
    /// </summary>
    private const string Base62Digits = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";

    /// <summary>True on Windows XP (NT 5.x), where the hotspot service and static IPs are not used.</summary>
    public static bool IsWindowsXp
    {
      get
      {
        OperatingSystem os = Environment.OSVersion;
        return os.Platform == PlatformID.Win32NT && os.Version.Major == 5;
      }
    }

    /// <summary>The folder received files go to when none is set: "Zapya" in the user's documents.</summary>
    public static string GetDefaultFileSavePath()
    {
      string docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
      if (string.IsNullOrEmpty(docs))
        docs = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
      return Path.Combine(docs, "Zapya");
    }

    /// <summary>
    /// This PC's device id: 32 hex digits made once and kept in the settings.
    /// </summary>
    public static string GetImei()
    {
      lock (imeiLock)
      {
        string imei = IniFile.Instance.ReadValue(IniFile.SettingSection, IniFile.ImeiKey);
        if (string.IsNullOrEmpty(imei) || imei.Length < 4)
        {
          imei = Guid.NewGuid().ToString("N");
          IniFile.Instance.WriteValue(IniFile.SettingSection, IniFile.ImeiKey, imei);
        }
        return imei;
      }
    }

    /// <summary>Milliseconds since 1970-01-01 UTC.</summary>
    public static long CurrentTimeMillis()
    {
      return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    /// <summary>The local time of a CurrentTimeMillis value.</summary>
    public static DateTime GetTimeFromMillis(long millis)
    {
      return DateTimeOffset.FromUnixTimeMilliseconds(millis).LocalDateTime;
    }

    /// <summary>
    /// Packs an IPv4 address into the packet header's 32-bit field: the four bytes in network
    /// order, first byte highest.
    /// </summary>
    public static uint IPGen(IPAddress ip)
    {
      if (ip.IsIPv4MappedToIPv6)
        ip = ip.MapToIPv4();
      if (ip.AddressFamily != AddressFamily.InterNetwork)
        throw new ArgumentException("not an IPv4 address: " + ip);
      byte[] b = ip.GetAddressBytes();
      return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
    }

    /// <summary>The dotted text of a value made by IPGen.</summary>
    public static string IpDisGen(uint value)
    {
      return string.Format("{0}.{1}.{2}.{3}", (value >> 24) & 0xFF, (value >> 16) & 0xFF, (value >> 8) & 0xFF, value & 0xFF);
    }

    /// <summary>Writes a display name in the "6.2" encoding (see Base62Digits).</summary>
    public static string EncodeTo62(string name)
    {
      if (string.IsNullOrEmpty(name))
        return "";
      byte[] bytes = Encoding.UTF8.GetBytes(name);
      StringBuilder sb = new StringBuilder();
      int zeros = 0;
      while (zeros < bytes.Length && bytes[zeros] == 0)
        zeros++;
      // BigInteger takes little-endian two's complement; reverse and add a 0 byte to keep it positive.
      byte[] le = new byte[bytes.Length + 1];
      for (int i = 0; i < bytes.Length; i++)
        le[i] = bytes[bytes.Length - 1 - i];
      BigInteger n = new BigInteger(le);
      while (n > 0)
      {
        int digit = (int)(n % 62);
        n /= 62;
        sb.Insert(0, Base62Digits[digit]);
      }
      return new string('0', zeros) + sb.ToString();
    }

    /// <summary>
    /// Reads a name written by EncodeTo62. A value that is not in that encoding (a character
    /// outside the digits, or bytes that are not UTF-8) is returned as it is, so a plain name
    /// shows unchanged.
    /// </summary>
    public static string DecodeFrom62(string encoded)
    {
      if (string.IsNullOrEmpty(encoded))
        return encoded ?? "";
      int zeros = 0;
      while (zeros < encoded.Length && encoded[zeros] == '0')
        zeros++;
      BigInteger n = BigInteger.Zero;
      for (int i = zeros; i < encoded.Length; i++)
      {
        int digit = Base62Digits.IndexOf(encoded[i]);
        if (digit < 0)
          return encoded;
        n = n * 62 + digit;
      }
      byte[] le = n.IsZero ? new byte[0] : n.ToByteArray();
      int len = le.Length;
      if (len > 0 && le[len - 1] == 0)
        len--; // the sign byte
      byte[] bytes = new byte[zeros + len];
      for (int i = 0; i < len; i++)
        bytes[zeros + i] = le[len - 1 - i];
      try
      {
        return new UTF8Encoding(false, true).GetString(bytes);
      }
      catch (ArgumentException)
      {
        return encoded;
      }
    }
  }
}
