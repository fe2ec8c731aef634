/*
 * Shared base for states in which this machine hosts a group: it admits, tracks and removes member
 * devices and relays their messages. A login goes through a request, a grant (by the UI delegate,
 * or automatically in asymmetric mode), a response, and then a client confirmation. Granted
 * requests wait in incomingRequests until a confirmation from the same sender IP turns them into
 * members of DmUserHandleManager. A 10-second timer checks heartbeat counts and raises
 * ClientDisconnected for silent clients, and each removal path notifies the remaining members.
 * Entry starts the timer and empties the queue; Exit stops it, sends every member a logout and
 * clears the member list.
 */
using System;
using System.Net;
using System.Text;
using System.Collections.Generic;
using System.Timers;

using ZapyaUtilities;

using Newtonsoft.Json.Linq;

namespace ZapyaEngine
{
    public abstract class StateGroupStarted : StateGroupConnected
    {
        #region fields
        /// <summary>
        /// Ticks every 10 seconds (Interval 10000 ms) while the state is active.
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, not on the thread that calls
        /// HandleMessage.
        /// </summary>
        protected Timer timer;
        /// <summary>
        /// Granted login requests still waiting for the client's confirmation, matched by sender
        /// IP. HandleLoginReqGranted fills it; HandleClientLoginConfirmation drains it, and so does
        /// a later denial to the same IP.
        /// </summary>
        protected List<DmTcpPacket> incomingRequests;
        #endregion //fields


        #region members
        public StateGroupStarted(StateID id, IStateContext stateContext)
            : base(id, stateContext)
        {
            timer = new Timer();
            timer.Interval = 10000;
            timer.Elapsed += new ElapsedEventHandler(TimerElapsed);
            incomingRequests = new List<DmTcpPacket>();
        }


        public override void Entry(StateTransitionCause cause, object var)
        {
            base.Entry(cause, var);

            // Requests queued in an earlier session are dropped, so a stale grant can't be
            // confirmed into the new group.
            timer.Enabled = true;
            incomingRequests.Clear();
        }

        public override void Exit(StateTransitionCause cause, object var = null)
        {
            base.Exit(cause, var);

            // Order matters here: the logout broadcast walks RemoteUserList, so it must run before
            // Clear empties the list. Passing null makes each member receive a fresh logout that
            // names the local user.
            timer.Enabled = false;
            BroadcastLogout(null);

            DmUserHandleManager.Instance.Clear();
        }

        /// <summary>
        /// Tags outgoing file and message commands as sent by the host. Commands with null
        /// Parameters pass through unchanged, and the cast requires Parameters to be a
        /// Dictionary&lt;string, object&gt;.
        /// </summary>
        public override void PreExecute(UICmd cmd)
        {
            switch (cmd.Type)
            {
                case UICmdType.SendFile:
                    if (cmd.Parameters != null)
                    {
                        Dictionary<string, object> param = (Dictionary<string, object>)cmd.Parameters;
                        param[UICmdParametersKey.SendFileAsHost] = true;
                        cmd.Parameters = param;
                    }
                    break;

                case UICmdType.TransferMessage:
                    if (cmd.Parameters != null)
                    {
                        Dictionary<string, object> param = (Dictionary<string, object>)cmd.Parameters;
                        param[UICmdParametersKey.TransferMessageAsHost] = true;
                        cmd.Parameters = param;
                    }
                    break;

                default:
                    break;
            }
        }

        public override void HandleMessage(StateMessage message, object var)
        {
            switch (message)
            {
                case StateMessage.UserQuit:
                    Transition(StateID.Idle, StateTransitionCause.UserQuitGroup);
                    break;

                case StateMessage.LoginReqReceived:
                    {
                        // A payload that is not a packet is treated as a protocol error and moves
                        // the state to Failed.
                        DmTcpPacket incomingReq = var as DmTcpPacket;
                        if (incomingReq == null)
                        {
                            loggers.loger.Instance.Info("login request is null");
                            Transition(StateID.Failed, StateTransitionCause.JoinGroupAckError);
                            break;
                        }

                        // In asymmetric mode every request is granted automatically without asking
                        // the UI. Otherwise the decision is left to the interaction delegate, and
                        // with no delegate set the request gets no answer here.
                        if (IniFile.Instance.IsAsymmetricMode())
                        {
                            Engine.Instance.Execute(new UICmdLoginResponse(incomingReq, true));
                            break;
                        }

                        if (Engine.Instance.OnInteractDelegate != null)
                        {
                            Engine.Instance.OnInteractDelegate(StateMessage.LoginReqReceived, incomingReq);
                        }
                    }
                    break;

                case StateMessage.LoginReqGranted:
                    {
                        // The UI's decision arrives as a dictionary holding the original request
                        // packet and the grant flag; a null packet is ignored.
                        Dictionary<string, object> param = var as Dictionary<string, object>;
                        DmTcpPacket packet = (DmTcpPacket)param[UICmdParametersKey.LoginPkt];
                        if (packet == null)
                        {
                            break;
                        }
                        bool granted = (bool)param[UICmdParametersKey.LoginGranted];
                        HandleLoginReqGranted(packet, granted);
                    }
                    break;

                case StateMessage.LoginConfirmationReceived:
                    {
                        loggers.loger.Instance.Debug("recieve LoginConfirmationReceived msg");
                        DmTcpPacket packet = var as DmTcpPacket;
                        if (packet == null)
                        {
                            loggers.loger.Instance.Info("login confirmation is null");
                            Transition(StateID.Failed, StateTransitionCause.JoinGroupAckError);
                            return;
                        }
                        // The window is raised before the confirmation is handled. The
                        // confirmation admits a user only if a granted request from the same IP is
                        // still queued.
                        Engine.Instance.DoBringWindowToTop();
                        HandleClientLoginConfirmation(packet);
                    }
                    break;

                case StateMessage.ClientHeartBeatReceived:
                    {
                        // In this case and the ones after it, a null packet resets the engine to
                        // Idle with CommonError rather than Failed.
                        DmTcpPacket packet = var as DmTcpPacket;
                        if (packet == null)
                        {
                            loggers.loger.Instance.Info("client heart beat is null");
                            Transition(StateID.Idle, StateTransitionCause.CommonError);
                            break;
                        }

                        HandleHeartBeatFromClient(packet);
                    }
                    break;

                case StateMessage.LogoutReceived:
                    {
                        DmTcpPacket packet = var as DmTcpPacket;
                        if (packet == null)
                        {
                            loggers.loger.Instance.Info("Error occurs while handling logout message");
                            Transition(StateID.Idle, StateTransitionCause.CommonError);
                            break;
                        }

                        Engine.Instance.DoBringWindowToTop();
                        HandleClientLogoutMsg(packet);
                    }
                    break;

                case StateMessage.FspMsgReceived:
                    {
                        DmTcpPacket packet = var as DmTcpPacket;
                        if (packet == null)
                        {
                            loggers.loger.Instance.Info("Error occurs while handling FSP message");
                            Transition(StateID.Idle, StateTransitionCause.CommonError);
                            break;
                        }

                        HandleFspMsg(packet);
                    }
                    break;

                case StateMessage.FwdMsgReceived:
                    {
                        DmTcpPacket packet = var as DmTcpPacket;
                        if (packet == null)
                        {
                            loggers.loger.Instance.Info("Error occurs while handling FWD message");
                            Transition(StateID.Idle, StateTransitionCause.CommonError);
                            break;
                        }

                        HandleFwdMsg(packet);
                    }
                    break;

                case StateMessage.ChatMsgReceived:
                    {
                        DmTcpPacket packet = var as DmTcpPacket;
                        if (packet == null)
                        {
                            loggers.loger.Instance.Info("Error occurs while handling Chat message");
                            Transition(StateID.Idle, StateTransitionCause.CommonError);
                            break;
                        }

                        HandleChatMsg(packet);
                    }
                    break;

                // 分两种情况：
                case StateMessage.ClientDisconnected:
                    {
                        // 1，发现正常的设备下线
                        DmUserHandle userToRemove = var as DmUserHandle;
                        // The logout text is built from the departing user's own data before
                        // removal. The broadcast comes after removal, so it reaches only the
                        // remaining members, who see it as that user leaving.
                        string forwardMsg = LogoutMessageForRemoveUser(userToRemove);
                        RemoveUserFromGroup(userToRemove);
                        if (!IniFile.Instance.IsAsymmetricMode())
                        {
                            BroadcastLogout(forwardMsg);
                        }
                    }
                    break;

                case StateMessage.EvictUser:
                    {
                        // 2，控制主机踢用户
                        DmUserHandle userToRemove = var as DmUserHandle;
                        // The evict message goes out before RemoveUserFromGroup, which drops the
                        // client's connection. Evicted users get no logout broadcast, only the
                        // removal notification.
                        NetworkManager.Instance.SendEvictMessage(userToRemove);
                        RemoveUserFromGroup(userToRemove);
                    }
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// On each tick, counts are advanced, then users whose count has passed their own maximum
        /// are collected. A count equal to the maximum is still tolerated.
        /// </summary>
        protected virtual void TimerElapsed(Object sender, ElapsedEventArgs e)
        {
            List<DmUserHandle> disconnectedUserList = new List<DmUserHandle>();
            // This advances every client's inactive count. A heartbeat resets the count
            // to zero.
            DmUserHandleManager.Instance.MarkClientHeartBeatCount();
            foreach (DmUserHandle user in DmUserHandleManager.Instance.RemoteUserList)
            {
                if (user.ConnInactiveCount > user.MaxConnInactiveCount)
                {
                    string reason = string.Format(" missed {0} times ", user.MaxConnInactiveCount);
                    loggers.loger.Instance.Debug("Heart beat of user " + user.DecodedName + reason);
                    disconnectedUserList.Add(user);
                }
            }
            // Disconnects are dispatched after the scan and through the engine, so removals don't
            // change RemoteUserList while it is being enumerated.
            foreach (DmUserHandle user in disconnectedUserList)
            {
                Engine.Instance.HandleMessage(StateMessage.ClientDisconnected, user);
            }
        }

        /// <summary>
        /// Builds a logout in the same JSON shape a client sends for itself (command, userMessage,
        /// commandContent), so remaining members handle a detected drop-out like a voluntary
        /// logout.
        /// </summary>
        protected string LogoutMessageForRemoveUser(DmUserHandle user)
        {
            string jsonUser = user.ConvertToJsonString(true);
            JObject output = new JObject();
            output.Add("command", "Logout");
            output.Add("userMessage", "Client leaving");
            output.Add("commandContent", JObject.Parse(jsonUser));
            return output.ToString();
        }

        /// <summary>
        /// Sends one notification about opUser to each remote member. Callers pass opCode 1 when a
        /// user joins and 2 when one is removed. Nothing is sent in asymmetric mode.
        /// </summary>
        protected void BroadcastGroupNotif(DmUserHandle opUser, int opCode)
        {
            if (!IniFile.Instance.IsAsymmetricMode())
            {
                foreach (DmUserHandle user in DmUserHandleManager.Instance.RemoteUserList)
                {
                    SendGroupNotifToClient(opUser, opCode, user);
                }
            }
        }

        /// <summary>
        /// Every member gets a logout: with a null forwardMsg, one naming the local user as
        /// leaving; otherwise forwardMsg, relayed verbatim.
        /// </summary>
        protected void BroadcastLogout(string forwardMsg = null)
        {
            for (int i = 0; i < DmUserHandleManager.Instance.RemoteUserList.Count; ++i)
            {
                DmUserHandle user = DmUserHandleManager.Instance.RemoteUserList[i];
                SendLogoutMsgToClient(user, forwardMsg);
            }
        }

        /// <summary>
        /// The steps run in order: remove from the member list, notify, then disconnect. Removing
        /// first keeps the departing user out of the notification. IPAddress.Parse throws if IpAddr
        /// is not a valid address, and nothing in this method catches it.
        /// </summary>
        protected void RemoveUserFromGroup(DmUserHandle userToRemove)
        {
            loggers.loger.Instance.Info("Remove user from group, username: " + userToRemove.DecodedName + ", IP: " + userToRemove.IpAddr);

            DmUserHandleManager.Instance.RemoveUser(userToRemove);
            BroadcastGroupNotif(userToRemove, 2);
            NetworkManager.Instance.DisconnectSpecificClient(IPAddress.Parse(userToRemove.IpAddr));
        }

        protected void HandleHeartBeatFromClient(DmTcpPacket packet)
        {
            try
            {
                // Reads the client's requested miss limit and its identity. Malformed JSON or
                // missing fields throw, and the exception is only logged at Debug.
                JObject jsonMsg = JObject.Parse(packet.MetaData);
                int heartbeatMissedTimes = (int)jsonMsg["maxMissHeartBeat"];
                DmUserHandle user = new DmUserHandle((JObject)jsonMsg["commandContent"]);
                DmUserHandle registeredUser = DmUserHandleManager.Instance.FindUserByIpAddress(user.IpAddr);
                // The identity in the body is trusted only when the packet arrived from that
                // member's registered IP. Heartbeats from unknown or mismatched senders are
                // ignored and get no reply.
                if (registeredUser != null && IsSentByUser(packet, registeredUser))
                {
                    registeredUser.ResetConnInactiveCount();
                    // Only the limits 4 and 8 are accepted. For example, a client asking for 6
                    // keeps its current limit, while one asking for 8 with a current limit of 4 is
                    // switched to 8.
                    if ((heartbeatMissedTimes != registeredUser.MaxConnInactiveCount) &&
                        (heartbeatMissedTimes == 8 || heartbeatMissedTimes == 4))
                    {
                        registeredUser.MaxConnInactiveCount = heartbeatMissedTimes;
                    }

                    // Every accepted heartbeat is answered, so the client can track the host in
                    // turn.
                    SendHeartBeatToClient(registeredUser);
                }
            }
            catch (Exception ex)
            {
                loggers.loger.Instance.Debug("Exception caught, " + ex.Message);
            }
        }

        protected void HandleLoginReqGranted(DmTcpPacket packet, bool granted)
        {
            try
            {
                JObject jsonMsg = JObject.Parse(packet.MetaData);
                // The user built here serves only the log line; the client joins the group later,
                // in HandleClientLoginConfirmation.
                DmUserHandle user = new DmUserHandle(jsonMsg);
                user.Type = DmUserHandle.MEMBER_TYPE.NORMAL_USER;
                loggers.loger.Instance.Info("Login granted. username: " + user.DecodedName + ", " + granted);

                // Only granted requests wait for the client's confirmation. They are queued
                // before the response is sent, so a quick confirmation always finds its request.
                if (granted)
                {
                    incomingRequests.Add(packet);
                }
                SendLoginResponseToClient(packet, granted);
            }
            catch (Exception ex)
            {
                loggers.loger.Instance.Debug("Exception caught, " + ex.Message);
            }
        }

        protected void HandleClientLoginConfirmation(DmTcpPacket packet)
        {
            try
            {
                DmUserHandle userToAdd = null;
                // Takes the first queued request with the same sender IP and removes it, so each
                // confirmation admits at most one user. Without a match, nothing happens.
                for (int i = 0; i < incomingRequests.Count; i++)
                {
                    if (incomingRequests[i].SenderIp.Equals(packet.SenderIp))
                    {
                        userToAdd = new DmUserHandle(JObject.Parse(incomingRequests[i].MetaData));
                        userToAdd.Type = DmUserHandle.MEMBER_TYPE.NORMAL_USER;
                        incomingRequests.RemoveAt(i);
                        break;
                    }
                }

                if (userToAdd != null)
                {
                    loggers.loger.Instance.Info("Login Confirm: " + string.Format("{0}/{1}/{2}", userToAdd.DecodedName, userToAdd.IpAddr, userToAdd.UserProfile.Imei));

                    // Notifying before AddUser keeps the new member out of RemoteUserList during
                    // the broadcast, so only existing members are told of the join.
                    BroadcastGroupNotif(userToAdd, 1);
                    DmUserHandleManager.Instance.AddUser(userToAdd);
                }
            }
            catch (Exception ex)
            {
                loggers.loger.Instance.Error("Exception when login confirm, " + ex.Message);
                loggers.loger.Instance.Error(ex.StackTrace);
            }
        }

        protected void HandleClientLogoutMsg(DmTcpPacket packet)
        {
            try
            {
                JObject jsonMsg = JObject.Parse(packet.MetaData);
                string dataFrom = (string)jsonMsg["userMessage"];
                DmUserHandle user = new DmUserHandle((JObject)jsonMsg["commandContent"]);
                // As with heartbeats, a logout acts only when it comes from the registered IP of
                // the member it names. The client's own logout text is then forwarded to the
                // others.
                DmUserHandle registeredUser = DmUserHandleManager.Instance.FindUserByIpAddress(user.IpAddr);
                if (registeredUser != null && IsSentByUser(packet, registeredUser))
                {
                    loggers.loger.Instance.Info(registeredUser.DecodedName + " logged out, IP: " + registeredUser.IpAddr);

                    RemoveUserFromGroup(user);
                    if (!IniFile.Instance.IsAsymmetricMode())
                    {
                        BroadcastLogout(packet.MetaData);
                    }
                }
            }
            catch (Exception ex)
            {
                loggers.loger.Instance.Debug("Exception caught, " + ex.Message);
            }
        }

        /// <summary>
        /// Returns false for a packet with no sender IP or for a member whose stored IP does not
        /// parse, so such packets never count as sent by that member.
        /// </summary>
        private static bool IsSentByUser(DmTcpPacket packet, DmUserHandle user)
        {
            IPAddress userIp;
            return packet.SenderIp != null
                && IPAddress.TryParse(user.IpAddr, out userIp)
                && userIp.Equals(packet.SenderIp);
        }

        protected void SendGroupNotifToClient(DmUserHandle opUser, int opCode, DmUserHandle toUser)
        {
            try
            {
                // A null opUser sends nothing. The header addresses the packet to toUser, and the
                // local address is the one LocalIpManager picks for toUser's IP.
                if (opUser != null)
                {
                    DmUserMsg groupMsg = new DmUserMsg(opCode);
                    groupMsg.AppendBody(JObject.Parse(opUser.ConvertToJsonString(false)));
                    string data = groupMsg.Packetize();
                    byte[] payload = Encoding.UTF8.GetBytes(data);
                    DmPacketHeader header = new DmPacketHeader();
                    header.CmdType = (byte)DmPacketType.DM_USER_MSG;
                    header.TransactionId = DmTransctionIdManager.Instance.GetNextTransactionId();
                    header.DataLen = payload.Length;
                    header.IpAddr = Utilities.IPGen(IPAddress.Parse(toUser.IpAddr));
                    string localIp = LocalIpManager.Instance.ChooseLocalIpByRemote(toUser.IpAddr);
                    IPAddress local = IPAddress.Parse(localIp);
                    DmTcpPacket packet = new DmTcpPacket(local, IPAddress.Parse(toUser.IpAddr), header, data);
                    NetworkManager.Instance.DoSendCommandToClient(packet);
                }
            }
            catch (Exception ex)
            {
                loggers.loger.Instance.Debug("Exception caught, " + ex.Message);
            }
        }

        protected void SendLogoutMsgToClient(DmUserHandle toUser, string forwardMsg = null)
        {
            try
            {
                string data;
                if (forwardMsg == null)
                {
                    // This is the local user entry that DmUserHandleManager matches to toUser's
                    // IP, so a host with several local entries names itself by the one tied to
                    // that member.
                    DmUserHandle myself = DmUserHandleManager.Instance.GetLocalUserByRemote(toUser.IpAddr);
                    string jsonUser = myself.ConvertToJsonString(true);
                    JObject output = new JObject();
                    output.Add("command", "Logout");
                    output.Add("userMessage", "I want to quit");
                    output.Add("commandContent", JObject.Parse(jsonUser));
                    data = output.ToString();
                }
                else
                {
                    data = forwardMsg;
                }

                byte[] payload = Encoding.UTF8.GetBytes(data);
                DmPacketHeader header = new DmPacketHeader();
                // Logout and heartbeat share one command type. The "command" field in the JSON body
                // tells them apart.
                header.CmdType = (byte)DmPacketType.DM_USER_PROTOCOL;
                header.TransactionId = DmTransctionIdManager.Instance.GetNextTransactionId();
                header.DataLen = payload.Length;
                header.IpAddr = Utilities.IPGen(IPAddress.Parse(toUser.IpAddr));
                string localIp = LocalIpManager.Instance.ChooseLocalIpByRemote(toUser.IpAddr);
                IPAddress local = IPAddress.Parse(localIp);
                DmTcpPacket packet = new DmTcpPacket(local, IPAddress.Parse(toUser.IpAddr), header, data);
                loggers.loger.Instance.Debug("1.sendLogoutMsgtoClient");
                NetworkManager.Instance.DoSendCommandToClient(packet);
            }
            catch (Exception ex)
            {
                loggers.loger.Instance.Debug("Exception caught, " + ex.Message);
            }
        }

        protected void SendHeartBeatToClient(DmUserHandle toUser)
        {
            try
            {
                // Replies always advertise a miss limit of 4, whatever the client asked for.
                DmUserHandle myself = DmUserHandleManager.Instance.GetLocalUserByRemote(toUser.IpAddr);
                string jsonUser = myself.ConvertToJsonString(true);
                JObject output = new JObject();
                output.Add("isOnline", false);
                output.Add("maxMissHeartBeat", 4);
                output.Add("command", "HostHeartBeat");
                output.Add("commandContent", JObject.Parse(jsonUser));
                string data = output.ToString();

                byte[] payload = Encoding.UTF8.GetBytes(data);
                DmPacketHeader header = new DmPacketHeader();
                header.CmdType = (byte)DmPacketType.DM_USER_PROTOCOL;
                header.TransactionId = DmTransctionIdManager.Instance.GetNextTransactionId();
                header.DataLen = payload.Length;
                header.IpAddr = Utilities.IPGen(IPAddress.Parse(toUser.IpAddr));
                string localIp = LocalIpManager.Instance.ChooseLocalIpByRemote(toUser.IpAddr);
                IPAddress local = IPAddress.Parse(localIp);
                DmTcpPacket packet = new DmTcpPacket(local, IPAddress.Parse(toUser.IpAddr), header, data);
                NetworkManager.Instance.DoSendCommandToClient(packet);
            }
            catch (Exception ex)
            {
                loggers.loger.Instance.Debug("Exception caught, " + ex.Message);
            }
        }

        /// <summary>
        /// Answers a login request over the address pair it arrived on, sending from its TargetIp
        /// back to its SenderIp.
        /// </summary>
        protected void SendLoginResponseToClient(DmTcpPacket incomingReq, bool granted)
        {
            try
            {
                JObject output = new JObject();
                if (granted)
                {
                    DmUserHandle myself = DmUserHandleManager.Instance.GetLocalUserByRemote(incomingReq.SenderIp.ToString());
                    output.Add("isOnline", false);
                    output.Add("reason", 2);
                    output.Add("isGranted", true);
                    JArray users = new JArray();
                    users.Add(myself.ConvertToJsonString(false));
                    if (!IniFile.Instance.IsAsymmetricMode())
                    {
                        foreach (DmUserHandle user in DmUserHandleManager.Instance.RemoteUserList)
                        {
                            users.Add(user.ConvertToJsonString(false));
                        }
                    }

                    output.Add("userList", users);
                }
                else
                {
                    output.Add("isOnline", false);
                    output.Add("reason", 5);
                    output.Add("isGranted", false);
                    // A denial also drops the first queued request from the same IP, so an earlier
                    // grant still waiting for confirmation can no longer be confirmed.
                    for (int i = 0; i < incomingRequests.Count; i++)
                    {
                        if (incomingRequests[i].SenderIp.Equals(incomingReq.SenderIp))
                        {
                            incomingRequests.RemoveAt(i);
                            break;
                        }
                    }
                }

                string respForLogin = output.ToString();
                byte[] payload = Encoding.UTF8.GetBytes(respForLogin);
                DmPacketHeader header = new DmPacketHeader();
                // The transaction ID is echoed so the client can pair the reply with its request.
                header.CmdType = (byte)(granted ? DmPacketType.DM_LOGIN_GRANTED : DmPacketType.DM_LOGIN_DENIED);
                header.TransactionId = incomingReq.CommandHeader.TransactionId;
                header.LastCmd = (byte)DmPacketType.DM_LOGIN_REQUEST;
                header.DataLen = payload.Length;
                header.IpAddr = Utilities.IPGen(incomingReq.SenderIp);
                string localIp = LocalIpManager.Instance.ChooseLocalIpByRemote(incomingReq.SenderIp.ToString());
                IPAddress local = IPAddress.Parse(localIp);
                DmTcpPacket packet = new DmTcpPacket(incomingReq.TargetIp, incomingReq.SenderIp, header, respForLogin);
                NetworkManager.Instance.DoSendCommandToClient(packet);
                loggers.loger.Instance.Debug("Send login response to client end");
            }
            catch (Exception ex)
            {
                loggers.loger.Instance.Error("Exception caught, " + ex.Message);
            }
        }

        /// <summary>
        /// Relays a message whose header address is not this host's chosen local address for it.
        /// The message goes to the member registered at that address, tagged with the original
        /// sender's IP; messages addressed to the host itself get no handling here.
        /// </summary>
        protected void HandleFwdMsg(DmTcpPacket packet)
        {
            try
            {
                string sourceIp = Utilities.IpDisGen(packet.CommandHeader.IpAddr);
                string localIp = LocalIpManager.Instance.ChooseLocalIpByRemote(sourceIp);
                // localIp should equal to IpDisGen(packet.CommandHeader.IpAddr)
                // not equal, it should be Host
                if (localIp != sourceIp)
                {
                    loggers.loger.Instance.Debug(string.Format("My ip: {0} doesn't match to ip: {1}", localIp, sourceIp));

                    // If no member has that address, the message is dropped.
                    DmUserHandle user = DmUserHandleManager.Instance.FindUserByIpAddress(sourceIp);
                    if (user != null)
                    {
                        byte[] payload = Encoding.UTF8.GetBytes(packet.MetaData);
                        DmPacketHeader header = new DmPacketHeader();
                        // The relayed message carries the original sender's IP in the header.
                        header.CmdType = (byte)DmPacketType.DM_FWD_RELAYED;
                        header.TransactionId = DmTransctionIdManager.Instance.GetNextTransactionId();
                        header.DataLen = payload.Length;
                        header.IpAddr = Utilities.IPGen(packet.SenderIp);
                        IPAddress local = IPAddress.Parse(localIp);
                        DmTcpPacket newPacket = new DmTcpPacket(local, IPAddress.Parse(user.IpAddr), header, packet.MetaData);
                        NetworkManager.Instance.DoSendCommandToClient(newPacket);
                    }
                    return;
                }
            }
            catch (Exception ex)
            {
                loggers.loger.Instance.Error("Exception caught, " + ex.Message);
            }
        }
        #endregion //members
    }
}
