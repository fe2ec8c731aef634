/*
 * Keeps a member's session in a joined group alive and tears it down on leaving. Entry resets a
 * missed-heartbeat counter and starts a 10-second timer. Each tick increments the counter and
 * sends a ClientHeartBeat to the remote host, and a heartbeat from that host resets the counter,
 * so long silence from the host moves the state to Idle. HandleMessage routes incoming packets:
 * host heartbeats and logouts are checked against DmUserHandleManager's RemoteHost, user-protocol
 * messages edit the member list, and chat and FSP packets go to HandleChatMsg and HandleFspMsg.
 * Exit stops the timer, cuts transfers, sends a Logout to the host, clears the member list and
 * stops the client.
 */
using System;
using System.Collections.Generic;
using loggers;
using Newtonsoft.Json.Linq;
using ZapyaUtilities;
using System.Net;
using System.ComponentModel;
using System.Text;
using System.Net.NetworkInformation;

namespace ZapyaEngine
{
    /// <summary>
    /// 组中状态类
    /// </summary>
    public abstract class StateGroupJoined : StateGroupConnected
    {
        /// <summary>
        /// The timer thread increments this and the message thread resets it, so both do so through
        /// Interlocked. Entry zeroes it before the timer is enabled.
        /// </summary>
        protected int missHeartBeatCount;                   // 未接收到心跳信息计数器
        protected System.Timers.Timer timer;                // 计时器
        protected List<BackgroundWorker> httpDownloadWorkers;

        public StateGroupJoined(StateID id, IStateContext stateContext) : base(id, stateContext)
        {
            this.missHeartBeatCount = 0;                    // 未接收到心跳信息计数器初始化为0
            this.timer = new System.Timers.Timer();
            // 10000 ms per tick. With the limit of 4 in TimerElapsed, the host gets about 50
            // seconds of silence before the group is left.
            this.timer.Interval = 10000;                    // 计数器设置为10秒
            this.timer.Elapsed += new System.Timers.ElapsedEventHandler(TimerElapsed);
            this.httpDownloadWorkers = new List<BackgroundWorker>();
        }

        /// <summary>
        /// 进入组中状态
        /// </summary>
        /// <param name="reason"></param>
        /// <param name="var"></param>
        public override void Entry(StateTransitionCause cause, object var)
        {
            base.Entry(cause, var);
            // Zeroed before the timer is enabled, so counts left from an earlier stay in this
            // state cannot cut the new session short.
            this.missHeartBeatCount = 0;
            this.timer.Enabled = true;
            Engine.Instance.DoBringWindowToTop();
        }

        /// <summary>
        /// 退出组中状态
        /// </summary>
        /// <param name="reason"></param>
        /// <param name="var"></param>
        public override void Exit(StateTransitionCause cause, object var)
        {
            base.Exit(cause, var);
            // Stopped first so no new heartbeat ticks start while the session is being torn down.
            this.timer.Enabled = false; // 关定时器

            // Transfers are cut next. The Logout that follows reads RemoteHost and the local user
            // from DmUserHandleManager and goes out through NetworkManager, so it is sent before
            // Clear empties the manager and before StopClient.
            DmTransferManager.Instance.DisconnectAllTask();  // 停止所有传输任务

            // 发送强制离开消息
            this.SendLogoutMsgToHost(DmUserHandleManager.Instance.RemoteHost);
            // 清空用户列表
            DmUserHandleManager.Instance.Clear();

            NetworkManager.Instance.StopClient();

        }

        /// <summary>
        /// 处理远程消息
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
                case StateMessage.HostHeartBeatReceived:
                    {
                        DmTcpPacket packet = var as DmTcpPacket;
                        // A missing packet, or one whose commandContent does not match RemoteHost
                        // or cannot be parsed, counts as losing the host and leaves the group.
                        // Only a matching heartbeat resets the miss counter.
                        if (packet != null && this.HandleHeartBeatFromHost(packet))
                        {
                            ReceivedHostHeartBeat();
                        }
                        else
                        {
                            this.Transition(StateID.Idle,
                                StateTransitionCause.UserQuitGroup,
                                null);
                        }
                    }
                    break;
                case StateMessage.LogoutReceived:
                    {
                        DmTcpPacket packet = var as DmTcpPacket;
                        if (packet == null)
                        {
                            this.Transition(StateID.Idle, StateTransitionCause.UserQuitGroup, null);
                            break;
                        }
                        // 再点击退出当前组的时候，弹出主界面
                        Engine.Instance.DoBringWindowToTop();

                        // 退组消息((host))Logout)，判断来源，清空，弹出消息对话框
                        if (this.HasHostLoggedOut(packet))
                        {
                            // Reached only when the logout's commandContent matches RemoteHost. A
                            // logout from any other member leaves the state unchanged.
                            loger.Instance.Info("Group dismissed by host");
                            this.Transition(StateID.Idle,
                                StateTransitionCause.UserQuitGroup,
                                null);
                        }
                    }
                    break;
                case StateMessage.UserProtocolMsgReceived:
                    {
                        DmTcpPacket packet = var as DmTcpPacket;
                        if (packet == null)
                        {
                            loger.Instance.Info("DmTcpPacket is null");
                            return;
                        }
                        // 再点击退出当前组的时候，弹出主界面
                        Engine.Instance.DoBringWindowToTop();
                        this.HandleUserProtocolMsg(packet);
                    }
                    break;
                case StateMessage.FspMsgReceived:
                    {
                        DmTcpPacket packet = var as DmTcpPacket;
                        if (packet == null)
                        {
                            return;
                        }
                        this.HandleFspMsg(packet);
                    }
                    break;
                case StateMessage.FwdMsgReceived:
                    {
                        DmTcpPacket packet = var as DmTcpPacket;
                        if (packet == null)
                        {
                            loger.Instance.Info("Error occurs while handling Chat message");
                            this.Transition(StateID.Idle,
                                StateTransitionCause.CommonError,
                                null);
                            return;
                        }

                        string metadata = packet.MetaData;
                        JObject jo = JObject.Parse(metadata);
                        if (jo == null)
                        {
                            loger.Instance.Error("Message is empty.");
                            return;
                        }

                        // A forwarded packet is acted on only when its JSON metadata has a
                        // top-level "chat" property. It then takes the same HandleChatMsg path as
                        // ChatMsgReceived, and any other forwarded content is ignored.
                        if (jo.Property("chat") != null)
                        {
                            this.HandleChatMsg(packet);
                            return;
                        }
                        break;
                    }
                case StateMessage.ChatMsgReceived:
                    {
                        DmTcpPacket packet = var as DmTcpPacket;
                        if (packet == null)
                        {
                            loger.Instance.Info("Error occurs while handling Chat message");
                            this.Transition(StateID.Idle,
                                StateTransitionCause.CommonError,
                                null);
                            return;
                        }
                        this.HandleChatMsg(packet);
                    }
                    break;
                case StateMessage.EvictMember:
                    {
                        DmTcpPacket packet = var as DmTcpPacket;
                        if (packet == null)
                        {
                            return;
                        }
                        // Any non-null eviction packet leaves the group; its contents are not
                        // inspected.
                        this.Transition(StateID.Idle,
                            StateTransitionCause.UserQuitGroup,
                            null);
                        break;
                    }
                default:
                    break;
            }
        }


        /// <summary>
        /// 心跳定时器事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void TimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Called from a thread-pool thread by System.Timers.Timer, so it can run at the same
            // time as HandleMessage on another thread: the counter is changed atomically.
            // 失去连接
            if (System.Threading.Interlocked.Increment(ref this.missHeartBeatCount) > 4)
            {
                // Increment returns the new value. Ticks 1 to 4 send a heartbeat, and the fifth
                // tick in a row with no ReceivedHostHeartBeat in between (about 50 s) leaves the
                // group.
                loger.Instance.Debug("Host heart beat missed 4 times, needs to quit the group");
                this.Transition(StateID.Idle, StateTransitionCause.UserQuitGroup, null);
            }
            else
            {
                // 发送心跳
                SendClientHeartBeatToHost(null);
            }
        }

        /// <summary>
        /// 用于发送心跳
        /// 发：
        ///     {
        ///         "command":"ClientHeartBeat",
        ///         "commandContent":
        ///             {
        ///                 "handle":"lalaal",
        ///                 "ipaddr":"192.168.100.2",
        ///                 "imgIndex":2
        ///             },
        ///         "isOnline":false,
        ///         "maxMissHeartBeat":4
        ///     }
        /// </summary>
        /// <param name="obj"></param>
        protected void SendClientHeartBeatToHost(object obj)
        {
            try
            {
                // The sender identity is the local user that DmUserHandleManager maps to the
                // host's IP. If RemoteHost or that user is null, the exception is caught below and
                // this tick sends nothing, while the miss counter has still advanced.
                var localMember = DmUserHandleManager.Instance.GetLocalUserByRemote(DmUserHandleManager.Instance.RemoteHost.IpAddr);
                string json = localMember.ConvertToJsonString(true);

                JObject jo = new JObject();
                jo.Add("isOnline", false);
                // Advertises 4 as the miss limit, the same count TimerElapsed uses before leaving
                // the group.
                jo.Add("maxMissHeartBeat", 4);
                jo.Add("command", "ClientHeartBeat");
                jo.Add("commandContent", JObject.Parse(json));

                string metadata = jo.ToString();

                byte[] buff = Encoding.UTF8.GetBytes(metadata);

                DmPacketHeader header = new DmPacketHeader();
                header.CmdType = (byte)DmPacketType.DM_USER_PROTOCOL;
                header.TransactionId = DmTransctionIdManager.Instance.GetNextTransactionId();
                // DataLen is the UTF-8 byte count of the metadata, not its character count. For
                // example, a handle of two Chinese characters adds 2 characters but 6 bytes.
                header.DataLen = buff.Length;
                header.IpAddr = Utilities.IPGen(IPAddress.Parse(DmUserHandleManager.Instance.RemoteHost.IpAddr));
                DmTcpPacket packet = new DmTcpPacket(
                    IPAddress.Parse(localMember.IpAddr),
                    IPAddress.Parse(DmUserHandleManager.Instance.RemoteHost.IpAddr), 
                    header, 
                    metadata);
                NetworkManager.Instance.DoSendCommandToHost(packet);
            }
            catch (Exception e)
            {
                loger.Instance.Debug("Exception caught, " + e.Message);
            }
        }

        /// <summary>
        /// 接收到心跳信息
        /// </summary>
        protected void ReceivedHostHeartBeat()
        {
            // Called from the message thread while TimerElapsed may be incrementing on the timer
            // thread, so the reset is an atomic exchange.
            System.Threading.Interlocked.Exchange(ref this.missHeartBeatCount, 0);            // 将未接收到心跳信息计数器设置为0
        }

        /// <summary>
        /// 处理来自Host的心跳信息
        /// </summary>
        /// <param name="packet"></param>
        protected bool HandleHeartBeatFromHost(DmTcpPacket packet)
        {
            try
            {
                // The host is recognized by building a DmUserHandle from commandContent and
                // comparing it with RemoteHost through DmUserHandle.Equals. Malformed JSON or a
                // commandContent that is not an object ends in the catch and returns false.
                var jo = JObject.Parse(packet.MetaData);
                DmUserHandle hostUser = new DmUserHandle((JObject)jo["commandContent"]);
                if (hostUser != null && hostUser.Equals(DmUserHandleManager.Instance.RemoteHost))
                {
                    return true;
                }
                return false;
            }
            catch (System.Exception e)
            {
                loger.Instance.Debug("Exception caught, " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// 判断是否是群主退出
        /// </summary>
        protected bool HasHostLoggedOut(DmTcpPacket packet)
        {
            try
            {
                var jo = JObject.Parse(packet.MetaData);
                DmUserHandle hostUser = new DmUserHandle((JObject)jo["commandContent"]);
                // Same identity test as HandleHeartBeatFromHost. A false result, including one
                // caused by a parse error, makes HandleMessage ignore the logout.
                if (hostUser != null && hostUser.Equals(DmUserHandleManager.Instance.RemoteHost))
                {
                    loger.Instance.Debug("Host username: " + hostUser.DecodedName
                        + ", IP: " + hostUser.IpAddr + " logged out, the group is dismissed!");
                    return true;
                }
                return false;
            }
            catch (System.Exception e)
            {
                loger.Instance.Debug("Exception caught, " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// 操作群组
        /// </summary>
        protected void HandleUserProtocolMsg(DmTcpPacket packet)
        {
            loger.Instance.Debug("Enter HandleUserProtocolMsg");
            try
            {
                // DmUserMsg parses the metadata. Any parse or conversion error in this method is
                // logged by the catch at the end, and the message is dropped.
                DmUserMsg msg = new DmUserMsg(packet.MetaData);

                // 判断消息类型
                if (!msg.IsUserProtocol())
                {
                    loger.Instance.Debug("Not an user protocol message");
                    return;
                }
                List<DmUserHandle> users = new List<DmUserHandle>();
                // 获取消息内容
                JArray jArray = msg.GetContents();
                if (jArray != null)
                {
                    foreach (JObject item in jArray)
                    {
                        DmUserHandle u = new DmUserHandle(item);
                        // An entry equal to the local user that the manager maps to that entry's
                        // IP is skipped. The add, remove and change operations below therefore
                        // never touch that user.
                        var ru = DmUserHandleManager.Instance.GetLocalUserByRemote(u.IpAddr);
                        if (!u.Equals(ru))
                        {
                            users.Add(u); // 管理列表
                        }
                    }
                }


                // When every listed entry was filtered out, the subtype is not even read.
                if (users.Count > 0)
                {
                    // 获取SubType
                    int subType = msg.GetOper();

                    // Subtype 1 adds, 2 removes and 3 replaces each listed member, and any other
                    // value leaves the list unchanged. Added and changed members are always typed
                    // MEMBER_TYPE_USER, whatever the message carried.
                    switch (subType)
                    {
                        case 1: // 用户列表添加
                            foreach (var u in users)
                            {
                                loger.Instance.Debug("OP_ADD received, username: "
                                    + u.DecodedName + ", IP: " + u.IpAddr);
                                u.Type = DmUserHandle.MEMBER_TYPE.MEMBER_TYPE_USER;
                                DmUserHandleManager.Instance.AddUser(u);
                            }
                            break;
                        case 2: // 用户列表删除
                            foreach (var u in users)
                            {
                                loger.Instance.Debug("OP_REMOVE received, username: "
                                    + u.DecodedName + ", IP: " + u.IpAddr);
                                DmUserHandleManager.Instance.RemoveUser(u);
                            }
                            break;
                        case 3: // 用户列表修改
                            foreach (var u in users)
                            {
                                loger.Instance.Debug("OP_CHANGE received, username: "
                                    + u.DecodedName + ", IP: " + u.IpAddr);
                                u.Type = DmUserHandle.MEMBER_TYPE.MEMBER_TYPE_USER;
                                // A change is applied as a removal followed by an add of the new
                                // handle.
                                DmUserHandleManager.Instance.RemoveUser(u);
                                DmUserHandleManager.Instance.AddUser(u);
                            }
                            break;
                        default:
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                loger.Instance.Debug("Exception caught, " + e.Message);
            }
        }

        /// <summary>
        /// 发送强制离开消息
        /// </summary>
        protected void SendLogoutMsgToHost(DmUserHandle toUser)
        {
            try
            {
                // The sender identity and local IP are both chosen for toUser's address, so the
                // packet is built for whichever recipient is passed. Exit passes RemoteHost.
                var localMember = DmUserHandleManager.Instance.GetLocalUserByRemote(toUser.IpAddr);
                string json = localMember.ConvertToJsonString(true);

                JObject jo = new JObject();
                jo.Add("command", "Logout");
                jo.Add("userMessage", "I want to quit");
                jo.Add("commandContent", JObject.Parse(json));

                string metadata = jo.ToString();

                byte[] buff = Encoding.UTF8.GetBytes(metadata);

                DmPacketHeader header = new DmPacketHeader();
                header.CmdType = (byte)DmPacketType.DM_USER_PROTOCOL;
                header.TransactionId = DmTransctionIdManager.Instance.GetNextTransactionId();
                header.DataLen = buff.Length;
                header.IpAddr = Utilities.IPGen(IPAddress.Parse(toUser.IpAddr));

                string localIp = LocalIpManager.Instance.ChooseLocalIpByRemote(toUser.IpAddr);
                IPAddress local = IPAddress.Parse(localIp);
                DmTcpPacket packet = new DmTcpPacket(
                    local, 
                    IPAddress.Parse(toUser.IpAddr), header, metadata);

                loger.Instance.Debug(string.Format("send logout pkt. {0}->{1}", packet.SenderIp, packet.TargetIp));
                NetworkManager.Instance.DoSendCommandToHost(packet);
            }
            catch (System.Exception e)
            {
                // Send failures are only logged, so Exit goes on to clear the list and stop the
                // client even if no Logout went out.
                loger.Instance.Debug("Exception caught, " + e.Message);
            }
        }
    }
}
