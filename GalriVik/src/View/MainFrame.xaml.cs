using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Newtonsoft.Json.Linq;
using GalriVik.DataLayer;
using GalriVik.Properties;
using GalriVik.ToolLayer;
using GalriVik.View.Components;
using TransCmd;
using ZapyaEngine;
using ZapyaUtilities;

namespace GalriVik.View
{
    /// <summary>
    /// The main window. It sets the engine's delegates, starts the engine once loaded and stops it
    /// when closed, shows the view for the engine's state, and on its window handle joins the
    /// clipboard viewer chain and takes the adaptor window's WM_COPYDATA messages.
    /// </summary>
    public partial class MainFrame : Window
    {
        public static MainFrame Current;
        private BackupTool backupTool;
        private ClipbordTool clipboardTool = new ClipbordTool();
        private QrShareFilesTool qrShareFilesTool;
        private IcsTool icsTool = new IcsTool();
        // The sharing notice waits here while the hotspot it turned on starts.
        private string pendingSharing = null;
        // The members that were in the group, or were sent the files, since the sharing began.
        private List<DmUserHandle> sharedTo = new List<DmUserHandle>();
        private ChatMessageDialog chatDialog = null;
        private IntPtr handle = IntPtr.Zero;

        public MainFrame()
        {
            InitializeComponent();
            Current = this;
            // The adaptor starts the program with the sharing argument to have files shared.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), GlobalDataBank.m_communication_sharing) > 0)
            {
                GlobalDataBank.Instance.m_startuptype = StartupType.adaptorcall_createqrcode;
            }
            qrShareFilesTool = new QrShareFilesTool(this);
            backupTool = new BackupTool(this);
            backupTool.Init();

            // ScanLifeControl has already added its own handler, so these are added, not set.
            Engine eng = Engine.Instance;
            eng.OnStateEnterDelegate += OnStateEnter;
            eng.OnInteractDelegate += OnInteract;
            eng.ChatMessageDelegate += OnChatMessage;
            eng.BringWindowToTopDelegate += BringToTop;
            eng.FileRecvDelegate += BringToTop;
        }

        /// <summary>
        /// AlertDialog's answers are the ones QrShareFilesTool gives to the same question.
        /// </summary>
        public void ForDialogYes()
        {
            qrShareFilesTool.ForDialogYes();
        }

        public void ForDialogNo()
        {
            qrShareFilesTool.ForDialogNo();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            handle = new WindowInteropHelper(this).Handle;
            // App raises the running copy through the handle stored here.
            Settings settings = new Settings();
            settings.w = handle.ToInt64();
            settings.Save();
            HwndSource.FromHwnd(handle).AddHook(WndProc);
            clipboardTool.mNextClipboardViewerHnd = new IntPtr(ClipbordTool.SetClipboardViewer(handle.ToInt32()));
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Engine.Instance.Start();
            // When started to share, the adaptor is asked for the file names; it answers with
            // them and then with the sharing word (see HandleAdaptorMessage).
            if (GlobalDataBank.Instance.IsNeedToShare())
            {
                ProcessMessageHelper.SendMessage(GlobalDataBank.m_windowname_raltero_adaptor, GlobalDataBank.m_raltero_req_filenames);
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = !ConfirmIcsWarn("icswarn_close_zapya", IniFile.Instance.GetNoRemindCloseWindowWarn());
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            ClipbordTool.ChangeClipboardChain(handle, clipboardTool.mNextClipboardViewerHnd);
            // Internet sharing closes with the app, as it does when the hotspot stops; IcsTool
            // drops the notice when that process is not running.
            icsTool.AddMsg(TransCmdType.CMD_TYPE_NOTIFY, "close window");
            Engine.Instance.Stop();
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                case ClipbordTool.WM_DRAWCLIPBOARD:
                    clipboardTool.HandleClipboard();
                    ClipbordTool.SendMessage(clipboardTool.mNextClipboardViewerHnd, msg, wParam, lParam);
                    break;
                case ClipbordTool.WM_CHANGECBCHAIN:
                    // The viewer leaving the chain is replaced by the one after it; otherwise the
                    // message goes on down the chain.
                    if (wParam == clipboardTool.mNextClipboardViewerHnd)
                    {
                        clipboardTool.mNextClipboardViewerHnd = lParam;
                    }
                    else
                    {
                        ClipbordTool.SendMessage(clipboardTool.mNextClipboardViewerHnd, msg, wParam, lParam);
                    }
                    break;
                case ProcessMessageHelper.WM_COPYDATA:
                    ProcessMessageHelper.CopyDataStruct cds = (ProcessMessageHelper.CopyDataStruct)Marshal.PtrToStructure(lParam, typeof(ProcessMessageHelper.CopyDataStruct));
                    HandleAdaptorMessage(cds.lpData);
                    handled = true;
                    break;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// A message holding the answer word carries one shared file name; the sharing word says
        /// the names are all in and the QR code is to be shown, once the hotspot is on (it is
        /// turned on here when off). The members already in the group are not sent the files.
        /// </summary>
        private void HandleAdaptorMessage(string data)
        {
            if (data == null)
            {
                return;
            }
            if (data.Contains(GlobalDataBank.m_raltero_rsp_filenames))
            {
                qrShareFilesTool.AddTask(QrShareFileTaskType.RspForFilenames, data);
            }
            else if (data.StartsWith(GlobalDataBank.m_communication_sharing))
            {
                GlobalDataBank.Instance.m_startuptype = StartupType.adaptorcall_createqrcode;
                lock (sharedTo)
                {
                    sharedTo.Clear();
                    sharedTo.AddRange(DmUserHandleManager.Instance.RemoteUserList);
                }
                if (GlobalDataBank.IsHotspotOn)
                {
                    qrShareFilesTool.AddTask(QrShareFileTaskType.NotifySharing, data);
                    return;
                }
                pendingSharing = data;
                if (HotspotSwitch.State == swstate.em_off)
                {
                    Engine.Instance.Execute(new UICmdStateTransition(StateID.AllStarting, StateTransitionCause.UserStartHoptSpot));
                }
            }
        }

        /// <summary>
        /// Engine callbacks come off the UI thread, so the view change is queued on the dispatcher.
        /// </summary>
        private void OnStateEnter(StateID state, StateTransitionCause cause, object var)
        {
            Dispatcher.BeginInvoke((Action)(() =>
            {
                switch (state)
                {
                    case StateID.HotSpotStarting:
                    case StateID.AllStarting:
                        StateContent.Content = new CreatingHotspotView();
                        HotspotSwitch.State = swstate.em_opening;
                        break;
                    case StateID.HotSpotStarted:
                        StateContent.Content = new HotspotCreatedView();
                        HotspotSwitch.State = swstate.em_on;
                        break;
                    case StateID.AllStarted:
                        StateContent.Content = new AllStartedView();
                        HotspotSwitch.State = swstate.em_on;
                        break;
                    case StateID.HotSpotStoping:
                        HotspotSwitch.State = swstate.em_closing;
                        break;
                    default:
                        StateContent.Content = null;
                        HotspotSwitch.State = swstate.em_off;
                        break;
                }
                GlobalDataBank.IsHotspotOn = HotspotSwitch.State == swstate.em_on;
                // The full-screen button works while a QR code is shown.
                ScanLifeControl.Current.m_btnenable = GlobalDataBank.IsHotspotOn;
                ScanLifeControl.Current.InitFullScreenButton();
                if (GlobalDataBank.IsHotspotOn && pendingSharing != null)
                {
                    qrShareFilesTool.AddTask(QrShareFileTaskType.NotifySharing, pendingSharing);
                    pendingSharing = null;
                }
                if (cause == StateTransitionCause.StartHotspotFailed || cause == StateTransitionCause.StartHotspotTimeout
                    || cause == StateTransitionCause.DriverStartHotspotFailed)
                {
                    HotSptFailDialog.ShowRes("hotspot_failed", "hotspot_failed_tips");
                }
            }));
        }

        /// <summary>
        /// The engine only sends the command; a state that does not take it leaves the switch as
        /// it is. Turning the hotspot off while internet sharing runs asks first.
        /// </summary>
        private void HotspotSwitch_Click(object sender, MouseButtonEventArgs e)
        {
            if (HotspotSwitch.State == swstate.em_off)
            {
                Engine.Instance.Execute(new UICmdStateTransition(StateID.AllStarting, StateTransitionCause.UserStartHoptSpot));
            }
            else if (HotspotSwitch.State == swstate.em_on
                && ConfirmIcsWarn("icswarn", IniFile.Instance.GetNoRemindTurnoffHotspotWarn()))
            {
                Engine.Instance.Execute(new UICmdStateTransition(StateID.HotSpotStoping, StateTransitionCause.UserStopHotSpot));
            }
        }

        /// <summary>
        /// A login request is answered with the user's choice; an accepted WLAN invite joins the
        /// inviting PC's group.
        /// </summary>
        private void OnInteract(StateMessage msg, object var)
        {
            Dispatcher.BeginInvoke((Action)(() =>
            {
                if (msg == StateMessage.LoginReqReceived)
                {
                    DmTcpPacket packet = (DmTcpPacket)var;
                    string name = new DmUserHandle(JObject.Parse(packet.MetaData)).DecodedName;
                    JoinGroupDialog dialog = new JoinGroupDialog(name) { Owner = this };
                    dialog.ShowDialog();
                    Engine.Instance.Execute(new UICmdLoginResponse(packet, dialog.Flag == 1));
                }
                else if (msg == StateMessage.WlanInviteReceived)
                {
                    DmWlanUser host = (DmWlanUser)var;
                    JoinGroupDialog dialog = new JoinGroupDialog(host.Nick, false) { Owner = this };
                    dialog.ShowDialog();
                    if (dialog.Flag == 1)
                    {
                        Engine.Instance.Execute(new UICmdStateTransition(StateID.WlanJoining, StateTransitionCause.UserJoinWlan, host));
                    }
                }
            }));
        }

        private void OnChatMessage()
        {
            Dispatcher.BeginInvoke((Action)(() =>
            {
                if (chatDialog == null || !chatDialog.IsDialogShow)
                {
                    chatDialog = new ChatMessageDialog();
                    chatDialog.IsDialogShow = true;
                    chatDialog.Show();
                }
            }));
        }

        /// <summary>
        /// While internet sharing runs and the matching setting is not "Yes", ICSWarn asks with
        /// the given title; only Continue goes on.
        /// </summary>
        private bool ConfirmIcsWarn(string title, string noRemind)
        {
            if (noRemind == "Yes" || !icsTool.IsIcsOn)
            {
                return true;
            }
            ICSWarn warn = new ICSWarn { Owner = this };
            warn.setTitle(Application.Current.TryFindResource(title) as string);
            return warn.ShowDialog() == true;
        }

        /// <summary>
        /// While files are shared, each member that joins is sent them once. The engine calls
        /// this just before it lists the member, so the list is looked at for a few seconds.
        /// </summary>
        private void ShareToNewMembers()
        {
            string[] files;
            lock (GlobalDataBank.m_obj_filenames)
            {
                files = GlobalDataBank.Instance.m_filenames.ToArray();
            }
            if (!GlobalDataBank.Instance.IsNeedToShare() || files.Length == 0)
            {
                return;
            }
            ThreadPool.QueueUserWorkItem(o =>
            {
                for (int i = 0; i < 10; i++)
                {
                    Thread.Sleep(300);
                    foreach (DmUserHandle member in DmUserHandleManager.Instance.RemoteUserList)
                    {
                        lock (sharedTo)
                        {
                            if (sharedTo.Contains(member))
                            {
                                continue;
                            }
                            sharedTo.Add(member);
                        }
                        Engine.Instance.Execute(new UICmdSendFile(files, member));
                        return;
                    }
                }
            });
        }

        private void BringToTop()
        {
            ShareToNewMembers();
            Dispatcher.BeginInvoke((Action)(() =>
            {
                if (WindowState == WindowState.Minimized)
                {
                    WindowState = WindowState.Normal;
                }
                Activate();
            }));
        }
    }
}
