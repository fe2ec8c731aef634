namespace ZapyaUtilities
{
  /// <summary>
  /// Command types of the group's TCP packets (the header's CmdType). Logout and heartbeats share
  /// DM_USER_PROTOCOL; the JSON "command" field tells them apart.
  /// </summary>
  public enum DmPacketType : byte
  {
    /// <summary>Login response, host to client: denied.</summary>
    DM_LOGIN_DENIED = 1,
    /// <summary>Login response, host to client: granted.</summary>
    DM_LOGIN_GRANTED = 2,
    /// <summary>A chat message ({"chat":{...}}) to the member the connection leads to.</summary>
    DM_CHAT = 3,
    /// <summary>Group join/leave/change notice, host to client (a DmUserMsg body).</summary>
    DM_USER_MSG = 4,
    /// <summary>Login request, client to host: the body is the client's user object.</summary>
    DM_LOGIN_REQUEST = 5,
    /// <summary>Eviction notice, host to client.</summary>
    DM_EVICT = 6,
    /// <summary>Client to host, to be relayed: the header IP names the final target.</summary>
    DM_FWD = 7,
    /// <summary>ConfirmLogin, ClientHeartBeat, HostHeartBeat and Logout ("command" in the body).</summary>
    DM_USER_PROTOCOL = 10,
    /// <summary>A message relayed by the host: the header IP names the original sender.</summary>
    DM_FWD_RELAYED = 11,
  }

  /// <summary>Command types of packets that carry an FSP message (DmFspMsg).</summary>
  public enum DmCmdType : byte
  {
    CMD_TYPE_COMMAND = 12,
  }

  /// <summary>
  /// The fixed-size header in front of every packet. On the wire, in network byte order:
  /// CmdType (1 byte), TransactionId (4), LastCmd (1), DataLen (4), IpAddr (4), then DataLen bytes
  /// of UTF-8 JSON.
  /// </summary>
  public class DmPacketHeader
  {
    public const int Size = 14;

    public byte CmdType { get; set; }

    public int TransactionId { get; set; }

    /// <summary>The command type being answered (5 in a login response), else 0.</summary>
    public byte LastCmd { get; set; }

    /// <summary>UTF-8 byte count of the body.</summary>
    public int DataLen { get; set; }

    /// <summary>An IPv4 address as Utilities.IPGen encodes it (the recipient, or on type 11 the original sender).</summary>
    public uint IpAddr { get; set; }

    public byte[] ToBytes()
    {
      byte[] b = new byte[Size];
      b[0] = CmdType;
      PutInt(b, 1, (uint)TransactionId);
      b[5] = LastCmd;
      PutInt(b, 6, (uint)DataLen);
      PutInt(b, 10, IpAddr);
      return b;
    }

    public static DmPacketHeader FromBytes(byte[] b)
    {
      DmPacketHeader h = new DmPacketHeader();
      h.CmdType = b[0];
      h.TransactionId = (int)GetInt(b, 1);
      h.LastCmd = b[5];
      h.DataLen = (int)GetInt(b, 6);
      h.IpAddr = GetInt(b, 10);
      return h;
    }

    private static void PutInt(byte[] b, int at, uint v)
    {
      b[at] = (byte)(v >> 24);
      b[at + 1] = (byte)(v >> 16);
      b[at + 2] = (byte)(v >> 8);
      b[at + 3] = (byte)v;
    }

    private static uint GetInt(byte[] b, int at)
    {
      return ((uint)b[at] << 24) | ((uint)b[at + 1] << 16) | ((uint)b[at + 2] << 8) | b[at + 3];
    }
  }
}
