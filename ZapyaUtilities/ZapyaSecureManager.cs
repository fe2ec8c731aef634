using System;
using System.Security.Cryptography;
using System.Text;

namespace ZapyaUtilities
{
  /// <summary>Encodings and digests used in the share URL.</summary>
  public class ZapyaSecureManager
  {
    private static readonly Lazy<ZapyaSecureManager> instance = new Lazy<ZapyaSecureManager>(() => new ZapyaSecureManager());

    public static ZapyaSecureManager Instance
    {
      get { return instance.Value; }
    }

    private ZapyaSecureManager()
    {
    }

    /// <summary>The Base64 text of the UTF-8 bytes of text ("" for null).</summary>
    public string Base64Encrypt(string text)
    {
      return Convert.ToBase64String(Encoding.UTF8.GetBytes(text ?? ""));
    }

    /// <summary>The MD5 digest of the UTF-8 bytes of text, as 32 lower-case hex digits.</summary>
    public string ToMD5(string text)
    {
      using (MD5 md5 = MD5.Create())
      {
        byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""));
        StringBuilder sb = new StringBuilder(32);
        foreach (byte b in hash)
          sb.Append(b.ToString("x2"));
        return sb.ToString();
      }
    }
  }
}
