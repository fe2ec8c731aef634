/*
 * Handles a member's wait for the host's answer to a join request. On a LoginAckResp, the granted
 * user list is loaded into DmUserHandleManager, and the entry whose IP equals the packet's sender
 * becomes RemoteHost at index 0. A ConfirmLogin is then sent to that host, and the subclass picks
 * the joined state through TransitionToJoinedState. A denied, empty or unparsable ack, a Nack, or
 * a missing packet moves to Failed with connectingHostName as the transition argument, and
 * UserQuit goes to Idle.
 */
using System;
using loggers;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Text;
using ZapyaUtilities;

namespace ZapyaEngine
{
    /// <summary>
    /// 加入组中状态抽象类
    /// </summary>
    public abstract class StateGroupJoining : State
    {
        /// <summary>
        /// Passed as the argument of every Failed transition in this class; this class only sets it
        /// to an empty string.
        /// </summary>
        protected string connectingHostName = "";

        /// <summary>
        /// 加入组中状态基类构造函数
        /// </summary>
        /// <param name="id"></param>
        /// <param name="stateContext"></param>
        public StateGroupJoining(StateID id, IStateContext stateContext) : base(id, stateContext)
        {
        }

        /// <summary>
        /// 进入加入组状态
        /// </summary>
        /// <param name="cause"></param>
        /// <param name="var"></param>
        public override void Entry(StateTransitionCause cause, object var)
        {
            base.Entry(cause, var);
        }

        /// <summary>
        /// 进入加入组状态获得消息时的反应
        /// </summary>
        /// <param name="message"></param>
        /// <param name="var"></param>
        public override void HandleMessage(StateMessage message, object var)
        {
            switch (message)
            {
                case StateMessage.UserQuit:
                    this.Transition(StateID.Idle, StateTransitionCause.UserQuitGroup, null);
                    break;
                case StateMessage.LoginAckRespReceived:
                    {
                        DmTcpPacket ackPacket = var as DmTcpPacket;
                        // Passing true types the host as MEMBER_TYPE_HOTSPOT.
                        // SendLoginConfirmationToHost reads the RemoteHost that
                        // HandleAckLoginRespFromHost sets, so the ack must be handled first.
                        if(ackPacket != null && this.HandleAckLoginRespFromHost(ackPacket,true))
                        {
                            this.SendLoginConfirmationToHost();
                            this.TransitionToJoinedState();
                            break;
                        }
                        this.Transition(StateID.Failed, StateTransitionCause.JoinGroupAckError, connectingHostName);
                        break;
                    }
                case StateMessage.LoginNackRespReceived:
                    {

                        DmTcpPacket nackPacket = var as DmTcpPacket;

                        if( nackPacket == null )
                        {
                            this.Transition(StateID.Failed, StateTransitionCause.JoinGroupNackError, connectingHostName);
                            break;
                        }
                        // The reason code is only logged. Every Nack, whatever its code (or -1
                        // when the code cannot be read), ends in JoinGroupRejected.
                        int reason = this.HandleNackLoginRespFromHost(nackPacket);
                        
                        loger.Instance.Info("join group rejected. reason=" + reason);
                        this.Transition(StateID.Failed,
                            StateTransitionCause.JoinGroupRejected,
                            connectingHostName);

                        break;
                    }
                default:
                    break;
            }
        }


        /// <summary>
        /// 继承类状态转换方法
        /// </summary>
        protected abstract void TransitionToJoinedState();
        /// <summary>
        /// 处理来自Host的正常应答
        /// </summary>
        /// <param name="packet"></param>
        protected bool HandleAckLoginRespFromHost(DmTcpPacket packet, bool isHotspotGroup)
        {
            try
            {
                bool res = false;
                JObject jo = JObject.Parse(packet.MetaData);
                // 验证合格
                if ((bool)jo["isGranted"])
                {
                    loger.Instance.Debug("Login request granted by host");
                    JArray array = (JArray)jo["userList"];
                    // A granted reply with an empty userList returns false, so the caller treats
                    // it as a failure. Each element is itself a JSON string that is parsed again
                    // into an object.
                    if (array.Count > 0)
                    {
                        for (int i = 0; i < array.Count; i++)
                        {
                            DmUserHandle u = new DmUserHandle(JObject.Parse((string)array[i]));
                            // 从当前总成员中分出主机
                            if (u.IpAddr.Equals(packet.SenderIp.ToString()))
                            {
                                // The host is the entry whose IpAddr text equals the ack's sender
                                // address in string form. RemoteHost is set only when such an
                                // entry exists.
                                u.Role = DmUserHandle.MEMBER_ROLE.MEMBER_ROLE_HOST;
                                loger.Instance.Debug("Host username: " + u.DecodedName
                                    + ", IP: " + u.IpAddr);
                                u.Type = isHotspotGroup ? DmUserHandle.MEMBER_TYPE.MEMBER_TYPE_HOTSPOT : DmUserHandle.MEMBER_TYPE.MEMBER_TYPE_LAN;
                                DmUserHandleManager.Instance.RemoteHost = u;
                                // The host is inserted at index 0 so it heads the member list,
                                // while the others are appended in array order.
                                DmUserHandleManager.Instance.AddUser(0, u);
                            }
                            else
                            {
                                loger.Instance.Debug("Group member username: " + u.DecodedName
                                    + ", IP: " + u.IpAddr);
                                u.Type = DmUserHandle.MEMBER_TYPE.MEMBER_TYPE_USER;
                                DmUserHandleManager.Instance.AddUser(u);
                            }
                        }
                        res = true;
                    }
                }
                return res;
            }
            catch (System.Exception e)
            {
                loger.Instance.Debug("Exception caught, " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// 处理来自Host的拒绝应答
        /// </summary>
        /// <param name="packet"></param>
        protected int HandleNackLoginRespFromHost(DmTcpPacket packet)
        {
            try
            {
                // -1 means no reason is available: it is returned when isGranted is true or when
                // the metadata cannot be parsed.
                int res = -1;
                JObject jo = JObject.Parse(packet.MetaData);

                // 拒绝加入，reason
                if (!(bool)jo["isGranted"])
                    res = (int)jo["reason"];

                return res;
            }
            catch (System.Exception e)
            {
                loger.Instance.Debug("Exception caught, " + e.Message);
                return -1;
            }
        }

        /// <summary>
        /// 向Host发送登录确认
        /// </summary>
        protected void SendLoginConfirmationToHost()
        {
            try
            {
                JObject jo = new JObject();
                jo.Add("command", "ConfirmLogin");

                string metadata = jo.ToString();

                byte[] buff = Encoding.UTF8.GetBytes(metadata);

                DmPacketHeader header = new DmPacketHeader();
                header.CmdType = (byte)DmPacketType.DM_USER_PROTOCOL;
                header.TransactionId = DmTransctionIdManager.Instance.GetNextTransactionId();
                header.DataLen = buff.Length;
                header.IpAddr = Utilities.IPGen(IPAddress.Parse(DmUserHandleManager.Instance.RemoteHost.IpAddr));
                // Both addresses come from RemoteHost, which is set only once a granted ack
                // listing the sender has been handled.
                DmTcpPacket packet = new DmTcpPacket(LocalIpManager.Instance.ChooseLocalIpByRemote(IPAddress.Parse(DmUserHandleManager.Instance.RemoteHost.IpAddr)),IPAddress.Parse(DmUserHandleManager.Instance.RemoteHost.IpAddr), header, metadata);
                NetworkManager.Instance.DoSendCommandToHost(packet);
            }
            catch (System.Exception e)
            {
                loger.Instance.Debug("Exception caught, " + e.Message);
            }
        }
    }
}
