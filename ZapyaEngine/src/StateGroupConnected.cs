/*
 * Handles network traffic while a group connection is up. HandleFspMsg parses an incoming FSP
 * packet and forwards it if it is addressed to another IP. Otherwise it sends INVITE to
 * handleInviteMsg, which creates download tasks, and MESSAGE to handleTmMsg, which handles session
 * close, PC control, backup and restore functions, or transfer cancellation. HandleChatMsg stores
 * received file and text chat items. Entry queues the state's work and then opens a transfer-log
 * batch. Exit closes that batch after clearing chat history and the chat temp folder.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Net;
using ZapyaUtilities;
using ZapyaUtilities.ApiClient;
using Newtonsoft.Json.Linq;
using System.IO;
using ZapyaUtilities.CamelLib;

namespace ZapyaEngine
{
    public class StateGroupConnected: State
    {
        public StateGroupConnected(StateID id, IStateContext stateContext)
            : base(id, stateContext)
        {
        }

        /// <summary>
        /// Any exception from parsing or from the handlers is logged and swallowed, so one bad
        /// packet does not reach the caller.
        /// </summary>
        protected void HandleFspMsg(DmTcpPacket packet)
        {
            try
            {
                DmFspMsg dmFspMsg = new DmFspMsg(packet.MetaData);

                if ( !dmFspMsg.IsFsp() )
                {
                    return;
                }

                // To ip match
                string toIp = (string)dmFspMsg.MsgHdr["To"];
                // The local IP chosen to reach the destination equals the destination only when
                // the packet is addressed to this machine; any other value means it belongs to
                // another peer.
                string myIp = LocalIpManager.Instance.ChooseLocalIpByRemote(toIp);
                if(toIp != myIp)
                {
                    loggers.loger.Instance.Info(
                        string.Format("My ip: {0} doesn't match to ip: {1}", myIp, toIp)
                        );

                    //forward message
                    forwardMessage(toIp, packet.MetaData);

                    return;
                }

                // Comparing from the literal side means a missing Method simply matches neither
                // branch, and methods other than INVITE and MESSAGE are ignored.
                if ( "INVITE".Equals((string)dmFspMsg.MsgHdr["Method"]) )
                {
                    handleInviteMsg(dmFspMsg);
                }
                else if ("MESSAGE".Equals((string)dmFspMsg.MsgHdr["Method"]) )
                {
                    handleTmMsg(dmFspMsg);
                }
            }
            catch(Exception e)
            {
                loggers.loger.Instance.Error(e.Message);
                loggers.loger.Instance.Error(e.StackTrace);
            }
        }

        protected void HandleChatMsg(DmTcpPacket packet)
        {
            try
            {
                //string judgment message type
                JObject jsonbody = JObject.Parse(packet.MetaData);
                // Messages without a chat property are ignored. Parse failures are logged.
                if (jsonbody.Property("chat") != null)
                {
                    DmChatTransferItem item = DmChatTransferItem.FromReceivedMsg(jsonbody);
                    // Only files and texts go into history and notify the UI; other chat items are
                    // dropped.
                    if (item.Type == DmChatTransferItem.TypeFile || item.Type == DmChatTransferItem.TypeText)
                    {
                        DmChatTransferManager.Instance.AddHistory(item);
                        Engine.Instance.ChatMessageDelegate();
                    }
                    
                    return;
                }
            }
            catch (Exception e)
            {
                loggers.loger.Instance.Error("Exception caught, " + e.Message);
            }
        }

        public override void Entry(StateTransitionCause cause, object var = null)
        {
            // The base call queues this state's work first. The batch id is the current time in
            // milliseconds as a string.
            base.Entry(cause, var);
            // upload statistics, begin
            string transBatchId = Utilities.CurrentTimeMillis().ToString();
            TransferLogManager.Instance.BeginTransferLog(transBatchId); // statistics, begin
        }

        public override void Exit(StateTransitionCause cause, object var = null)
        {
            // Cancel is raised before the chat history, the chat folder and the transfer-log batch
            // are cleaned up.
            base.Exit(cause, var);   
            
            DmChatTransferManager.Instance.ClearHistory();
            CleanChatDir();

            // upload statistics, end
            TransferLogManager.Instance.EndTransferLog(); // statistics, end
        }

        /// <summary>
        /// Targets LocalApplicationData\Temp\ZapyaTemp\Chat\. The whole tree is deleted only when
        /// the folder itself holds files, so a folder that holds only subfolders is left in place.
        /// </summary>
        private void CleanChatDir()
        {
            try
            {
                string zapyaTempDirPath = string.Format("{0}\\Temp\\ZapyaTemp\\Chat\\",
                            System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
                            );

                if (System.IO.Directory.Exists(zapyaTempDirPath))
                {
                    System.IO.DirectoryInfo di = new DirectoryInfo(zapyaTempDirPath);
                    FileInfo[] fiArr = di.GetFiles();
                    if (fiArr.Length > 0)
                    {
                        System.IO.Directory.Delete(zapyaTempDirPath, true);
                    }
                }
            }
            catch (Exception e)
            {
                loggers.loger.Instance.Error(e.Message);
            }
        }

        /// <summary>
        /// Appends exactly one backslash to the base before resolving it, so "C:\B" matches
        /// "C:\B\x" but not "C:\Bx". A path equal to the base fails because it is not longer than
        /// the base, and "C:\B\..\y" resolves to "C:\y" and also fails. The comparison ignores
        /// case.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string path)
        {
            string root = Path.GetFullPath(baseDir.TrimEnd(new char[] { '\\' }) + "\\");
            string full = Path.GetFullPath(path);
            return full.Length > root.Length
                && full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private void forwardMessage(string toIp, string body)
        {
            // A destination with no known user is dropped without a log entry.
            DmUserHandle user = DmUserHandleManager.Instance.FindUserByIpAddress(toIp);

            if (user != null)
            {
                byte[] bodyBytes = System.Text.Encoding.UTF8.GetBytes(body);

                DmPacketHeader dmPacketHeader = new DmPacketHeader();
                dmPacketHeader.CmdType = (byte)DmCmdType.CMD_TYPE_COMMAND;
                dmPacketHeader.TransactionId = DmTransctionIdManager.Instance.GetNextTransactionId();
                // The length is the UTF-8 byte count, not the character count, so non-ASCII text
                // gives a larger value than body.Length.
                dmPacketHeader.DataLen = bodyBytes.Length;
                dmPacketHeader.IpAddr = Utilities.IPGen(IPAddress.Parse(user.IpAddr));

                DmTcpPacket dmTcpPacket = new DmTcpPacket(
                    LocalIpManager.Instance.ChooseLocalIpByRemote(IPAddress.Parse(user.IpAddr)),
                    IPAddress.Parse(user.IpAddr), dmPacketHeader, body);

                NetworkManager.Instance.DoSendCommandToClient(dmTcpPacket);
            }
        }

        /// <summary>
        /// The sender must be a known user. Zero or one entries are added at once with notification
        /// on. Two or more are added on a thread-pool worker with notification off and periodic
        /// list refreshes. The window is raised and the receive callback invoked before that worker
        /// finishes.
        /// </summary>
        private void handleInviteMsg(DmFspMsg dmFspMsg)
        {
            JArray contents = (JArray)dmFspMsg.MsgHdr["Contents"];
            
            string fromIp = (string)dmFspMsg.MsgHdr["From"];
            
            DmUserHandle user = DmUserHandleManager.Instance.FindUserByIpAddress(fromIp);
            if (user == null)
            {
                loggers.loger.Instance.Error("from user not exist");
                return;
            }

            if (contents.Count < 2)
            {
                for(int i = 0; i < contents.Count; i++)
                {
                    JObject jobj = (JObject)contents[i];

                    DmTransferHistory history = DmTransferHistory.FromReceivedMsg(jobj);
                    history.TransType = TransferType.TransferDownloadTask;
                    history.RemoteDeviceId = history.OwnerDeviceId;
                    history.RemoteNick = user.DecodedName;
                    history.TransFileType = 0;
                    try
                    {
                        // If this cast throws, the catch resets the type to 0 and RemotePlatform
                        // is left unset.
                        history.TransFileType = (int)jobj["zapya_ext_type"];
                        history.RemotePlatform = user.UserProfile.ZapyaPlatform;
                    }
                    catch (Exception)
                    {
                        history.TransFileType = 0;
                    }
                    DmTransferManager.Instance.AddDownloadTask(history, true);

                    // When the destination disk check fails, the task just added is removed again,
                    // and the global transfer count is reduced to match.
                    if (!ZapyaFolderManager.CheckDestDisk(history))
                    {
                        DmTransferManager.TotalTransferNum--;
                        UICmdTransfer cmd = new UICmdTransfer(history, UICmdTransfer.CMD_DELETE);
                        Engine.Instance.Execute(cmd);
                        BackupNotifyToUI.Instance.OnDeleteCmdExecute();
                    }
                }
            }
            else
            {
                WaitCallback workerItem = new WaitCallback((object obj) =>
                {
                    int refreshGap = 10;
                    for (int i = 0; i < contents.Count; i++)
                    {
                        JObject jobj = (JObject)contents[i];
                        loggers.loger.Instance.Info(jobj.ToString());

                        DmTransferHistory history = DmTransferHistory.FromReceivedMsg(jobj);
                        history.TransType = TransferType.TransferDownloadTask;
                        history.RemoteDeviceId = history.OwnerDeviceId;
                        history.RemoteNick = user.DecodedName;
                        DmTransferManager.Instance.AddDownloadTask(history, false);

                        // Refreshes after items 0, 10, 20 and so on. With 25 items the last index
                        // is 24, and 24 % 10 = 4, so the final check below adds one more refresh.
                        // With 21 items the last index is 20, which was already refreshed.
                        if (i % refreshGap == 0)
                        {
                            DmTransferManager.Instance.NotifyDataSetChanged();
                        }
                    }

                    if ((contents.Count - 1) % refreshGap != 0)
                    {
                        DmTransferManager.Instance.NotifyDataSetChanged();
                    }
                });

                ThreadPool.QueueUserWorkItem(workerItem);
            }

            Engine.Instance.DoBringWindowToTop();
            Engine.Instance.InvokeFileRecvCallback();
        }

        // tm message, handling
        private void handleTmMsg(DmFspMsg dmFspMsg)
        {
            // Only the first entry of Contents is used.
            JObject content = (JObject)dmFspMsg.MsgHdr["Contents"][0];
            string fromIp = (string)dmFspMsg.MsgHdr["From"];

            if (content == null)
            {
                loggers.loger.Instance.Error("DmFspMsg's content is null");
                return;
            }

            JToken fValue = null;
            // A message with a function field is a control command and never reaches the
            // transfer-message handling below. Code 1002 ends the session by moving to Idle.
            if (content.TryGetValue("function", out fValue))
            {
                int fun = (int)fValue;
                if (fun == 1002)
                {
                    //close session
                    this.Transition(StateID.Idle, StateTransitionCause.UserQuitGroup);
                    return;
                }
                else if (fun == (int)XTransferFunc.FUNC_PC_CONTROL)
                {
                    PcControl.HandleControlCmd(content);
                }
                else if(fun == (int)XTransferFunc.FUNC_AUTH)
                {
                    BackupManager.Instance.HandleXAuthMsg(fromIp, content);
                    loggers.loger.Instance.Debug(content.ToString());
                }
                else if(fun == (int)XTransferFunc.FUNC_START_BACKUP)
                {
                    loggers.loger.Instance.Debug("13003:receive backup list.");
                    DmUserHandle user = DmUserHandleManager.Instance.FindUserByIpAddress(fromIp);
                    try
                    {
                        string platform = (string)content["platform"];
                        // Stores the platform with all spaces removed. If user is null, the
                        // assignment throws and the catch skips the reset.
                        user.UserProfile.ZapyaPlatform = platform.Trim(new char[] { ' ' }).Replace(" ", "");
                        
                    }
                    catch(Exception)
                    {
                        if (user != null)
                        {
                            user.UserProfile.ZapyaPlatform = "";
                        }
                    }
                    // Runs the folder rename off this thread. Any failure in the rename, including
                    // a null user or an Imei shorter than four characters, is swallowed, and the
                    // backup message is handled anyway.
                    ThreadPool.QueueUserWorkItem((object obj) =>
                    {
                        try
                        {
                            string baseDir = ZapyaFolderManager.SubFolder["Backup"];

                            string oldFolderName = user.DecodedName + "_" + user.UserProfile.Imei.Substring(0, 4);
                            // For nickname "Phone", platform "android" and Imei "12345678", the
                            // names are "Phone_1234" and "android_1234".
                            string newFolderName = user.UserProfile.ZapyaPlatform + "_" + user.UserProfile.Imei.Substring(0, 4);


                            string oldFolderPath = string.Format("{0}{1}{2}"
                                                , baseDir.TrimEnd(new char[] { '\\' })
                                                , "\\"
                                                , oldFolderName.TrimStart(new char[] { '\\' }).TrimEnd(new char[] { '\\' })
                                                );

                            string newFolderPath = string.Format("{0}{1}{2}"
                                                , baseDir.TrimEnd(new char[] { '\\' })
                                                , "\\"
                                                , newFolderName.TrimStart(new char[] { '\\' }).TrimEnd(new char[] { '\\' })
                                                );

                            // The move happens only if both paths resolve strictly inside the
                            // backup folder and the old folder exists.
                            if (IsInsideFolder(baseDir, oldFolderPath)
                                && IsInsideFolder(baseDir, newFolderPath)
                                && Directory.Exists(oldFolderPath))
                            {
                                Directory.Move(oldFolderPath, newFolderPath);
                            }
                        }
                        catch(Exception)
                        {
                        }
                        

                        BackupManager.Instance.HandleXBackupMsg(fromIp, content);
                    });
                }
                else if(fun == (int)XTransferFunc.FUNC_GET_REMOTE_LIST)
                {
                    BackupManager.Instance.HandleXRestoreFileListMsg(fromIp, content);
                }
                else if(fun == (int)XTransferFunc.FUNC_GET_FILE)
                {
                    BackupManager.Instance.HandleXGetRestoreFilesMsg(fromIp, content);
                }
                else
                {
                    loggers.loger.Instance.Info("unknown function: " + fun);
                }
                return;
            }

            // Without a function field, the content is read as a transfer message; content that
            // does not parse as one is ignored.
            loggers.loger.Instance.Info(content.ToString());

            DmTransferMessage transferMsg = DmTransferMessage.FromJson(content);
            if (transferMsg == null)
            {
                return;
            }

            string transferKey = transferMsg.mKey;
            if (transferMsg.mMessageId == (int)XMessageId.FILE_CANCEL_SENDING_REQUEST)
            {
                // someone cancel a dowload request
                DmTransferHistory historyTmp = null;
                // The upload is stopped only if a running history matches the device and key and
                // is not already canceled.
                if ((DmTransferHistoryManager.Instance.FindRunningHistory(
                    transferMsg.mDeviceId, transferKey, out historyTmp))
                    && historyTmp.Status != TransferStatus.STATUS_CANCELED
                    )
                {
                    DmTransferManager.Instance.StopUploadTask(historyTmp);
                }
            }
            else if (transferMsg.mMessageId == (int)XMessageId.FILE_CANCEL_REQUEST)
            {
                // someone cancel a dowload request
                DmTransferHistory historyTmp = null;
                if (DmTransferHistoryManager.Instance.FindRunningHistory(transferMsg.mDeviceId, transferKey, out historyTmp))
                {
                   
                    // A matching running task has the global count reduced and is then deleted.
                    DmTransferManager.TotalTransferNum--;
                    DmTransferManager.Instance.DeleteTask(historyTmp, true);
                    
                }
            }
        }

    }
}
