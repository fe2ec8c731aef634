using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace ZapyaUtilities
{
  /// <summary>
  /// One packet of the group's TCP protocol: a DmPacketHeader and a UTF-8 JSON body. On a received
  /// packet SenderIp is the connection's remote address and TargetIp its local one.
  /// </summary>
  public class DmTcpPacket
  {
    /// <summary>Bodies larger than this are taken as a broken stream.</summary>
    private const int MaxDataLen = 16 * 1024 * 1024;

    public DmTcpPacket(IPAddress sender, IPAddress target, DmPacketHeader header, string metaData)
    {
      SenderIp = sender;
      TargetIp = target;
      CommandHeader = header;
      MetaData = metaData;
    }

    public IPAddress SenderIp { get; private set; }

    public IPAddress TargetIp { get; private set; }

    public DmPacketHeader CommandHeader { get; private set; }

    /// <summary>The JSON body.</summary>
    public string MetaData { get; private set; }

    /// <summary>The packet as it goes on the wire. DataLen is set from the body's UTF-8 length.</summary>
    public byte[] ToBytes()
    {
      byte[] body = Encoding.UTF8.GetBytes(MetaData);
      CommandHeader.DataLen = body.Length;
      byte[] head = CommandHeader.ToBytes();
      byte[] all = new byte[head.Length + body.Length];
      Buffer.BlockCopy(head, 0, all, 0, head.Length);
      Buffer.BlockCopy(body, 0, all, head.Length, body.Length);
      return all;
    }

    /// <summary>
    /// Reads the next packet from a stream; null when the stream ends cleanly before a header.
    /// A stream that ends inside a packet, or a length beyond MaxDataLen, throws IOException.
    /// </summary>
    public static DmTcpPacket Read(Stream stream, IPAddress sender, IPAddress target)
    {
      byte[] head = new byte[DmPacketHeader.Size];
      int got = ReadFully(stream, head);
      if (got == 0)
        return null;
      if (got < head.Length)
        throw new IOException("connection closed inside a packet header");
      DmPacketHeader header = DmPacketHeader.FromBytes(head);
      if (header.DataLen < 0 || header.DataLen > MaxDataLen)
        throw new IOException("bad packet length " + header.DataLen);
      byte[] body = new byte[header.DataLen];
      if (ReadFully(stream, body) < body.Length)
        throw new IOException("connection closed inside a packet body");
      return new DmTcpPacket(sender, target, header, Encoding.UTF8.GetString(body));
    }

    private static int ReadFully(Stream stream, byte[] buffer)
    {
      int total = 0;
      while (total < buffer.Length)
      {
        int n = stream.Read(buffer, total, buffer.Length - total);
        if (n <= 0)
          break;
        total += n;
      }
      return total;
    }
  }

  /// <summary>Hands out packet transaction ids, one fresh id per send, from any thread.</summary>
  public class DmTransctionIdManager
  {
    private static readonly DmTransctionIdManager instance = new DmTransctionIdManager();
    private int last;

    public static DmTransctionIdManager Instance
    {
      get { return instance; }
    }

    public int GetNextTransactionId()
    {
      return Interlocked.Increment(ref last);
    }
  }
}
