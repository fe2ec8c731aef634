/*
 * Wraps each received group packet for the events that NetworkManager raises from a connection's
 * reader thread. Every argument type carries only the packet, except the login response, which
 * also carries a granted flag. The delegate types fix each event's handler signature, and the two
 * heartbeat events share one argument type.
 */
using System;

namespace ZapyaUtilities
{
  /// <summary>Base of the NetworkManager event arguments: the packet that raised the event.</summary>
  public class TcpPacketEventArgs : EventArgs
  {
    public TcpPacketEventArgs(DmTcpPacket packet)
    {
      TcpPacket = packet;
    }

    /// <summary>
    /// For type 10 packets, MetaData is the JSON whose "command" value chose the event.
    /// </summary>
    public DmTcpPacket TcpPacket { get; private set; }
  }

  public class LogoutMsgReceivedEventArgs : TcpPacketEventArgs
  {
    public LogoutMsgReceivedEventArgs(DmTcpPacket packet) : base(packet) { }
  }

  public class LoginRequestReceivedEventArgs : TcpPacketEventArgs
  {
    /// <summary>
    /// NetworkManager saves this packet's MetaData on the connection before raising the event. That
    /// lets a later disconnect name the client even before it is registered.
    /// </summary>
    public LoginRequestReceivedEventArgs(DmTcpPacket packet) : base(packet) { }
  }

  public class LoginResponseEventArgs : TcpPacketEventArgs
  {
    /// <summary>
    /// NetworkManager passes true only for a DM_LOGIN_GRANTED packet.
    /// </summary>
    public LoginResponseEventArgs(DmTcpPacket packet, bool accepted) : base(packet)
    {
      Accepted = accepted;
    }

    /// <summary>True for command type 2 (granted), false for 1 (denied).</summary>
    public bool Accepted { get; private set; }
  }

  public class LoginConfirmationReceivedEventArgs : TcpPacketEventArgs
  {
    public LoginConfirmationReceivedEventArgs(DmTcpPacket packet) : base(packet) { }
  }

  /// <summary>Shared by host and client heartbeats.</summary>
  public class HeartBeatReceivedEventArgs : TcpPacketEventArgs
  {
    /// <summary>
    /// The ClientHeartBeat and HostHeartBeat commands both build this type; only the event raised
    /// tells them apart.
    /// </summary>
    public HeartBeatReceivedEventArgs(DmTcpPacket packet) : base(packet) { }
  }

  public class UserProtocolMsgReceivedEventArgs : TcpPacketEventArgs
  {
    public UserProtocolMsgReceivedEventArgs(DmTcpPacket packet) : base(packet) { }
  }

  public class FspMessageReceivedEventArgs : TcpPacketEventArgs
  {
    public FspMessageReceivedEventArgs(DmTcpPacket packet) : base(packet) { }
  }

  public class FwdMessageReceivedEventArgs : TcpPacketEventArgs
  {
    /// <summary>
    /// The same type serves both DM_FWD and DM_FWD_RELAYED packets; read
    /// TcpPacket.CommandHeader.CmdType to tell them apart.
    /// </summary>
    public FwdMessageReceivedEventArgs(DmTcpPacket packet) : base(packet) { }
  }

  public class ChatMessageReceivedEventArgs : TcpPacketEventArgs
  {
    public ChatMessageReceivedEventArgs(DmTcpPacket packet) : base(packet) { }
  }

  public class EvictMemberReceivedEventArgs : TcpPacketEventArgs
  {
    public EvictMemberReceivedEventArgs(DmTcpPacket packet) : base(packet) { }
  }

  /// <summary>
  /// In every handler, sender is the NetworkManager that read the packet.
  /// </summary>
  public delegate void LogoutMsgReceivedEventHandler(object sender, LogoutMsgReceivedEventArgs e);
  public delegate void LoginRequestReceivedEventHandler(object sender, LoginRequestReceivedEventArgs e);
  public delegate void LoginResponseEventHandler(object sender, LoginResponseEventArgs e);
  public delegate void LoginConfirmationReceivedEventHandler(object sender, LoginConfirmationReceivedEventArgs e);
  public delegate void HostHeartBeatReceivedEventHandler(object sender, HeartBeatReceivedEventArgs e);
  public delegate void ClientHeartBeatReceivedEventHandler(object sender, HeartBeatReceivedEventArgs e);
  public delegate void UserProtocolMsgReceivedEventHandler(object sender, UserProtocolMsgReceivedEventArgs e);
  public delegate void FspMessageReceivedEventHandler(object sender, FspMessageReceivedEventArgs e);
  public delegate void FwdMessageReceivedEventHandler(object sender, FwdMessageReceivedEventArgs e);
  public delegate void ChatMessageReceivedEventHandler(object sender, ChatMessageReceivedEventArgs e);
  public delegate void EvictMemberReceivedEventHandler(object sender, EvictMemberReceivedEventArgs e);
}
