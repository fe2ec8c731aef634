/*
 * Singleton engine that keeps one state object per StateID, tracks the current and previous state,
 * and exposes settings as properties that raise PropertyChanged for UI binding. The constructor
 * builds the states with this engine as their context and subscribes to network, WLAN and NI
 * events; the handlers forward these to the current state as StateMessages or NI events. Start
 * opens the command server, NI manager and listeners, loads settings from the ini file, then
 * enters PreStarting. Stop closes all of these and moves to Idle; Suspend closes all but the
 * command server; Resume reopens them and re-enters PreStarting. Transition switches states under
 * a lock, while Execute runs UI commands on a thread-pool thread.
 */
using System;
using System.Threading;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using ZapyaUtilities;
using System.Net;
using loggers;

namespace ZapyaEngine
{
  /// <summary>
  /// The Engine class sets up all states and transitions.
  /// </summary>
  public class Engine : IStateContext, INotifyPropertyChanged
  {
    /// <summary>
    /// Port handed to TransCmdManager.CreateInstance in Start, so the command server is created
    /// there rather than in the constructor.
    /// </summary>
    private const int CmdServerPort = 8880;

    /// <summary>
    /// Raised by the property setters below with the property name, even when the new value equals
    /// the old one; IsSsidChecked is the one setter that does not raise it.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;
    private string connectionStatus;
    private string scanFolder;
    private string defaultFolder;
    private string customFolder;
    private string fileSavePath;
    private string hotspotPwd;
    private string ssidName;
    private bool isHotspotStarted;
    private int startHotspotResult;
    /// <summary>
    /// ID of the state that receives commands, messages and NI events; it is always a key of
    /// states, since Transition only assigns IDs it finds there.
    /// </summary>
    private StateID current;
    /// <summary>
    /// Set to the outgoing ID in Transition and passed to OnStateExitDelegate; nothing else in this
    /// class reads it.
    /// </summary>
    private StateID previous;
    public int StartHotspotResult
    {
      get
      {
        return startHotspotResult;
      }
      set
      {
        startHotspotResult = value;
        NotifyPropertyChanged("StartHotspotResult");
      }
    }

    /// <summary>
    /// Called by Transition with the outgoing state ID just before that state's Exit, and skipped
    /// when the outgoing ID maps to null.
    /// </summary>
    public StateChangedDelegate OnStateExitDelegate { get; set; }
    /// <summary>
    /// Called by Transition with the incoming state ID just before that state's Entry, including
    /// the first transition out of StartProcessCE.
    /// </summary>
    public StateChangedDelegate OnStateEnterDelegate { get; set; }
    /// <summary>
    /// Invoked through DoBringWindowToTop, and FileRecvDelegate through InvokeFileRecvCallback;
    /// each wrapper does nothing while its delegate is null.
    /// </summary>
    public UIDisplayDelegate BringWindowToTopDelegate { get; set; }
    public UIDisplayDelegate FileRecvDelegate { get; set; }
    public UIDisplayDelegate ChatMessageDelegate { get; set; }

    public StateInteractDelegate OnInteractDelegate { get; set; }

    public string ConnectionStatus
    {
      get
      {
        return connectionStatus;
      }
      set
      {
        connectionStatus = value;
        NotifyPropertyChanged("ConnectionStatus");
      }
    }

    public string ScanFolder
    {
      get
      {
        return scanFolder;
      }
      set
      {
        scanFolder = value;
        NotifyPropertyChanged("ScanFolder");
      }
    }

    public string DefaultFolder
    {
      get
      {
        return defaultFolder;
      }
      set
      {
        defaultFolder = value;
        NotifyPropertyChanged("DefaultFolder");
      }
    }

    public string CustomFolder
    {
      get
      {
        return customFolder;
      }
      set
      {
        customFolder = value;
        NotifyPropertyChanged("CustomFolder");
      }
    }

    public string FileSavePath
    {
      get
      {
        return fileSavePath;
      }
      set
      {
        fileSavePath = value;
        NotifyPropertyChanged("FileSavePath");
      }
    }

    /// <summary>
    /// Starts as the host name so LocalDeviceName has a value before GetInfoFromIni runs; this
    /// initializer raises no PropertyChanged.
    /// </summary>
    private string localName = Dns.GetHostName();

    public string LocalDeviceName
    {
      get
      {
        return localName;
      }
      set
      {
        localName = value;
        NotifyPropertyChanged("LocalDeviceName");
      }
    }

    public string HotspotPwd
    {
      get
      {
        // Only an empty string triggers generation from the current SsidName, and the result is
        // cached without raising PropertyChanged. For example, when GetInfoFromIni stores an empty
        // ini password, the first read derives one from the SSID generated just before it.
        if (hotspotPwd == "")
        {
          hotspotPwd = NetworkManager.Instance.GeneratePasswordFromSsid(SsidName);
        }
        return hotspotPwd;
      }
      set
      {
        hotspotPwd = value;
        NotifyPropertyChanged("HotspotPwd");
      }
    }
    public string SsidName
    {
      get
      {
        return ssidName;
      }
      set
      {
        ssidName = value;
        NotifyPropertyChanged("SsidName");
      }
    }

    public bool IsHotspotStarted
    {
      get
      {
        return isHotspotStarted;
      }
      set
      {
        isHotspotStarted = value;
        NotifyPropertyChanged("IsHotspotStarted");
      }
    }

    /// <summary>
    /// Created during type initialization, before Instance can return, so getting the engine also
    /// runs the constructor's subscriptions on the NetworkManager, WlanManager and DmNiEventManager
    /// singletons.
    /// </summary>
    private static readonly Engine instance = new Engine();

    public Dictionary<StateID, State> States
    {
      get
      {
        return states;
      }
    }

    public static Engine Instance
    {
      get
      {
        return instance;
      }
    }

    /// <summary>
    /// Serializes Transition across threads; because a C# lock is re-entrant, a Transition started
    /// from a state's Exit or Entry on the same thread runs nested inside the outer one.
    /// </summary>
    private object transitionLock = new object();
    /// <summary>
    /// Filled once in the constructor; HandleMessage, HandleNiEvent and Execute look up the current
    /// ID here and skip a null entry.
    /// </summary>
    private Dictionary<StateID, State> states = new Dictionary<StateID, State>();
    /// <summary>
    /// Cached DmNiEventManager singleton: Start and Resume open it, Stop and Suspend close it, and
    /// GetNiManager returns it.
    /// </summary>
    private DmNiEventManager niManager;

    private Engine()
    {
      // StartProcessCE maps to null, so until Start runs there is no state to exit or to hand
      // commands, messages and NI events to.
      current = StateID.StartProcessCE;
      // Placeholder until the first Transition overwrites it with the outgoing ID.
      previous = StateID.Idle;
      // PropertyChanged cannot have subscribers yet, since nothing outside can reach this instance
      // before the constructor returns, so this only sets the field.
      IsHotspotStarted = false;
      //Create all states and add to dictionary
      states[StateID.Idle] = new StateIdle(this);
      states[StateID.HotSpotStarting] = new StateHotSpotStarting(this);
      states[StateID.HotSpotStarted] = new StateHotSpotStarted(this);
      states[StateID.HotSpotJoining] = new StateHotSpotJoining(this);
      states[StateID.HotSpotJoined] = new StateHotSpotJoined(this);
      states[StateID.WlanStarting] = new StateWlanStarting(this);
      states[StateID.WlanStarted] = new StateWlanStarted(this);
      states[StateID.WlanJoining] = new StateWlanJoining(this);
      states[StateID.WlanJoined] = new StateWlanJoined(this);
      states[StateID.WlanReady] = new StateWlanReady(this);
      states[StateID.AllStarting] = new StateAllStarting(this);
      states[StateID.AllStarted] = new StateAllStarted(this);
      states[StateID.Failed] = new StateFailed(this);
      states[StateID.PreStarting] = new StatePreStarting(this);
      states[StateID.StartProcessCE] = null;
      states[StateID.HotSpotStoping] = new StateHotSpotStoping(this);
      states[StateID.HotSpotStoped] = new StateHotSpotStoped(this);

      //subscribe events
      NetworkManager.Instance.LogoutMsgReceived += new LogoutMsgReceivedEventHandler(HandleLogoutMsgReceived);
      NetworkManager.Instance.LoginRequestReceived += new LoginRequestReceivedEventHandler(HandleLoginReqReceived);
      NetworkManager.Instance.LoginResponseReceived += new LoginResponseEventHandler(HandleLoginRespReceived);
      NetworkManager.Instance.LoginConfirmationReceived += new LoginConfirmationReceivedEventHandler(HandleLoginConfirmationReceived);
      NetworkManager.Instance.HostHeartBeatReceived += new HostHeartBeatReceivedEventHandler(HandleHostHeartBeatReceived);
      NetworkManager.Instance.ClientHeartBeatReceived += new ClientHeartBeatReceivedEventHandler(HandleClientHeartBeatReceived);
      NetworkManager.Instance.UserProtocolMsgReceived += new UserProtocolMsgReceivedEventHandler(HandleUserProtocolMsgReceived);
      NetworkManager.Instance.FspMessageReceived += new FspMessageReceivedEventHandler(HandleFspMessageReceived);
      NetworkManager.Instance.FwdMessageReceived += new FwdMessageReceivedEventHandler(HandleFwdMessageReceived);
      // WLAN invites come from WlanManager rather than NetworkManager, and HandleAcceptWlanInvite
      // filters them before they reach the state.
      WlanManager.Instance.AcceptWlanInvite += new AcceptWlanInviteEventHandler(HandleAcceptWlanInvite);
      NetworkManager.Instance.ChatMessageReceived += new ChatMessageReceivedEventHandler(HandleChatMessageReceived);
      NetworkManager.Instance.EvictMemberReceived += new EvictMemberReceivedEventHandler(HandleEvictMemberReceived);
      NetworkManager.Instance.OnClientDisconnected += new NetworkManager.DmClientDisconnectDelegate(HandleClientDisconnect);
      niManager = DmNiEventManager.Instance;
      niManager.OnDmNiEvent += new DmNiEventManager.DmNiEventDelegate(HandleNiEvent);
    }

    /// <summary>
    /// Set to true by Start; unlike the other settings, its setter raises no PropertyChanged.
    /// </summary>
    private bool isSsidChecked;

    public bool IsSsidChecked
    {
      get
      {
        return isSsidChecked;
      }
      set
      {
        isSsidChecked = value;
      }
    }

    /// <summary>
    /// Ini settings are loaded before the HTTP, TCP and WLAN listeners start and before PreStarting
    /// is entered, so the first state sees FileSavePath, SsidName and HotspotPwd filled in. Until
    /// the final Transition the current ID still maps to null, so events from the listeners started
    /// here are dropped.
    /// </summary>
    public void Start()
    {
      // The command manager is created with CmdServerPort and then started through its Instance,
      // which Stop later uses to stop it.
      TransCmd.TransCmdManager.CreateInstance(CmdServerPort);
      TransCmd.TransCmdManager.Instance.StartCmdServer();
      State.Start();
      niManager.Open();
      //get initial config from ini file
      GetInfoFromIni();

      DmHttpServer.Instance.StartServer();

      NetworkManager.Instance.StartTcpListening();

      WlanManager.Instance.StartWlanListener();

      IsSsidChecked = true;
      //kick off state machine
      Transition(StateID.PreStarting, StateTransitionCause.EngineStart);
    }

    /// <summary>
    /// Listeners and the NI manager close before the move to Idle, and State.Stop runs last; if the
    /// current state is already Idle, the transition is only logged as a warning.
    /// </summary>
    public void Stop()
    {
      TransCmd.TransCmdManager.Instance.StopCmdServer();
      niManager.Close();

      DmHttpServer.Instance.StopServer();

      WlanManager.Instance.StopWlanListener();

      NetworkManager.Instance.StopTcpListening();

      Transition(StateID.Idle, StateTransitionCause.EngineStop);

      State.Stop();
    }

    /// <summary>
    /// Unlike Stop, this leaves the command server running and makes no transition, so the current
    /// state stays as it was while the listeners are down.
    /// </summary>
    public void Suspend()
    {
      niManager.Close();

      //stop background listeners
      DmHttpServer.Instance.StopServer();
      WlanManager.Instance.StopWlanListener();
      NetworkManager.Instance.StopTcpListening();
    }

    /// <summary>
    /// Reopens what Suspend closed, in the same order as Start, then re-enters PreStarting; the
    /// cause passed to Entry shows whether the NI manager asked for a repair.
    /// </summary>
    public void Resume()
    {
      niManager.Open();

      //resume host http server
      DmHttpServer.Instance.StartServer();

      NetworkManager.Instance.StartTcpListening();

      WlanManager.Instance.StartWlanListener();
      // If the current state is already PreStarting, either transition is ignored with a warning.
      if (niManager.IsNeedRepairWhenResume())
      {
        Transition(StateID.PreStarting, StateTransitionCause.NetworkRepair);
      }
      else
      {
        Transition(StateID.PreStarting, StateTransitionCause.EngineStart);
      }
    }

    #region Methods IStateContext

    public StateID GetCurrentState()
    {
      return current;
    }

    public delegate void StateChangedDelegate(StateID state, StateTransitionCause reason, object var);
    public delegate void StateInteractDelegate(StateMessage msg, object var);
    public delegate void UIDisplayDelegate();

    /// <summary>
    /// Steps run in a fixed order under the lock: current and previous are updated, then the exit
    /// delegate and the old state's Exit run, then the enter delegate and the new state's Entry.
    /// For example, Idle to PreStarting sets previous=Idle and current=PreStarting, then calls
    /// OnStateExitDelegate(Idle), Idle's Exit, OnStateEnterDelegate(PreStarting) and PreStarting's
    /// Entry, all with the same reason and var.
    /// </summary>
    public void Transition(StateID id, StateTransitionCause reason, object var = null)
    {
      lock (transitionLock)
      {
        loger.Instance.Debug("Enter Transition, id=" + id + ", cause=" + reason + ", var=" + var);
        if (states.ContainsKey(id))
        {
          if (id != current)
          {
            State fromState = states[current];
            State toState = states[id];
            // Updated before any callback, so GetCurrentState already returns the new ID inside
            // the old state's Exit and inside both delegates.
            previous = current;
            current = id;
            // Only StartProcessCE maps to null, so only the first transition after Start skips the
            // exit delegate and Exit.
            if (fromState != null)
            {
              if (OnStateExitDelegate != null)
              {
                OnStateExitDelegate(previous, reason, var);
              }
              fromState.Exit(reason, var);
            }
            if (OnStateEnterDelegate != null)
            {
              OnStateEnterDelegate(id, reason, var);
            }
            toState.Entry(reason, var);
          }
          else
          {
            // Requesting the current state again changes nothing: no Exit or Entry runs and no
            // delegate is called.
            loger.Instance.Warn("Transfering to the same state is not allowed (ignored)");
          }
        }
        else
        {
          // An unknown ID leaves current and previous untouched.
          loger.Instance.Error("The State ID " + id + " was not found in the state bank");
        }
        loger.Instance.Debug("Exit Transition");
      }
    }

    /// <summary>
    /// obj must be a string or null; any other type throws InvalidCastException. Each call raises
    /// PropertyChanged for ConnectionStatus.
    /// </summary>
    public void Update(object obj)
    {
      ConnectionStatus = (string)obj;
    }

    public DmNiEventManager GetNiManager()
    {
      return niManager;
    }

    /// <summary>
    /// Returns at once and runs the command on a thread-pool thread, so callers get no result from
    /// the state.
    /// </summary>
    public virtual void Execute(UICmd cmd)
    {
      if (states.ContainsKey(current))
      {
        ThreadPool.QueueUserWorkItem((obj) =>
        {
          // The state is looked up when the work item runs, so a Transition between queueing and
          // running sends the command to the newer state.
          State state = states[current];
          if (state != null)
          {
            state.Execute(cmd);
          }
        });
      }
      else
      {
        loger.Instance.Error("current state is null");
      }
    }

    #endregion
    /// <summary>
    /// Runs synchronously on the caller's thread and passes the message and var to the current
    /// state; nothing happens while the current ID maps to null.
    /// </summary>
    public void HandleMessage(StateMessage message, object var = null)
    {
      if (states.ContainsKey(current))
      {
        State state = states[current];
        if (state != null)
        {
          state.HandleMessage(message, var);
        }
      }
    }

    private void NotifyPropertyChanged(string property)
    {
      if (PropertyChanged != null)
      {
        PropertyChanged(this, new PropertyChangedEventArgs(property));
      }
    }

    private void HandleLoginReqReceived(object sender, LoginRequestReceivedEventArgs e)
    {
      loger.Instance.Info("login req received " + e.TcpPacket.SenderIp);
      HandleMessage(StateMessage.LoginReqReceived, e.TcpPacket);
    }

    private void HandleLogoutMsgReceived(object sender, LogoutMsgReceivedEventArgs e)
    {
      HandleMessage(StateMessage.LogoutReceived, e.TcpPacket);
    }

    private void HandleAcceptWlanInvite(object sender, AcceptWlanInviteEventArgs e)
    {
      loger.Instance.Info("wlan invite received " + e.Host.Ip);
      // Invites are dropped while DmUserHandleManager lists any remote user; otherwise the state
      // receives WlanInviteReceived with the inviting host.
      if (DmUserHandleManager.Instance.RemoteUserList.Count > 0)
      {
        loger.Instance.Info("ignore invite because RemoteUserList.Cout=" + DmUserHandleManager.Instance.RemoteUserList.Count);
        return;
      }
      HandleMessage(StateMessage.WlanInviteReceived, e.Host);
    }

    private void HandleLoginRespReceived(object sender, LoginResponseEventArgs e)
    {
      // The Accepted flag decides which of the two messages the state receives; both carry the
      // packet.
      if (e.Accepted)
      {
        HandleMessage(StateMessage.LoginAckRespReceived, e.TcpPacket);
      }
      else
      {
        HandleMessage(StateMessage.LoginNackRespReceived, e.TcpPacket);
      }
    }

    private void HandleEvictMemberReceived(object sender, EvictMemberReceivedEventArgs e)
    {
      HandleMessage(StateMessage.EvictMember, e.TcpPacket);
    }

    private void HandleHostHeartBeatReceived(object sender, HeartBeatReceivedEventArgs e)
    {
      HandleMessage(StateMessage.HostHeartBeatReceived, e.TcpPacket);
    }

    private void HandleClientHeartBeatReceived(object sender, HeartBeatReceivedEventArgs e)
    {
      HandleMessage(StateMessage.ClientHeartBeatReceived, e.TcpPacket);
    }

    private void HandleUserProtocolMsgReceived(object sender, UserProtocolMsgReceivedEventArgs e)
    {
      HandleMessage(StateMessage.UserProtocolMsgReceived, e.TcpPacket);
    }

    private void HandleLoginConfirmationReceived(object sender, LoginConfirmationReceivedEventArgs e)
    {
      HandleMessage(StateMessage.LoginConfirmationReceived, e.TcpPacket);
    }

    private void HandleFspMessageReceived(object sender, FspMessageReceivedEventArgs e)
    {
      HandleMessage(StateMessage.FspMsgReceived, e.TcpPacket);
    }

    private void HandleFwdMessageReceived(object sender, FwdMessageReceivedEventArgs e)
    {
      HandleMessage(StateMessage.FwdMsgReceived, e.TcpPacket);
    }

    private void HandleChatMessageReceived(object sender, ChatMessageReceivedEventArgs e)
    {
      HandleMessage(StateMessage.ChatMsgReceived, e.TcpPacket);
    }

    public void DoBringWindowToTop()
    {
      if (BringWindowToTopDelegate != null)
      {
        BringWindowToTopDelegate();
      }
    }

    public void InvokeFileRecvCallback()
    {
      if (FileRecvDelegate != null)
      {
        FileRecvDelegate();
      }
    }

    /// <summary>
    /// Start calls this before entering PreStarting. The save path, the default and scan folders
    /// and the device name fall back when their ini value is unusable, and each fallback is written
    /// back to the ini file.
    /// </summary>
    public void GetInfoFromIni()
    {
      //get info from ini and push them to UI, just set once when start program
      FileSavePath = IniFile.Instance.GetFileSavePath();
      // For example, an ini value of "N/A", or a folder that no longer exists, is replaced by
      // Utilities.GetDefaultFileSavePath(); that path is stored back before the folder manager is
      // pointed at it.
      if (FileSavePath.Equals("N/A") || (!Directory.Exists(FileSavePath)))
      {
        FileSavePath = Utilities.GetDefaultFileSavePath();
        IniFile.Instance.SetFileSavePath(FileSavePath);
      }
      ZapyaFolderManager.SetZapyaFolder(FileSavePath);

      //get default folder and scan folder
      defaultFolder = IniFile.Instance.GetDefaultfold();
      if (!Directory.Exists(defaultFolder) || defaultFolder.Equals(""))
      {
        defaultFolder = FileSavePath;
        IniFile.Instance.SetDefaultfold(defaultFolder);
      }

      scanFolder = IniFile.Instance.GetScanfold();
      if (!Directory.Exists(scanFolder) || scanFolder.Equals(""))
      {
        scanFolder = FileSavePath;
        IniFile.Instance.SetScanfold(scanFolder);
      }

      // Going through the property raises PropertyChanged; an empty name is replaced by the host
      // name and saved.
      LocalDeviceName = IniFile.Instance.GetLocalDeviceName();
      if (LocalDeviceName == "")
      {
        LocalDeviceName = Dns.GetHostName();
        IniFile.Instance.SetLocalDeviceName(LocalDeviceName);
      }

      //generate SSID and password for the hotspot
      SsidName = NetworkManager.Instance.GenerateHotspotSSID();
      HotspotPwd = IniFile.Instance.GetHotspotPwd();
    }

    /// <summary>
    /// NI events go to the current state in the same way as HandleMessage, and are skipped while
    /// that state is null.
    /// </summary>
    private void HandleNiEvent(DmNiType type, DmNiStatus status, object var)
    {
      if (states.ContainsKey(current))
      {
        State state = states[current];
        if (state != null)
        {
          state.HandleNiEvent(type, status, var);
        }
      }
    }

    private void HandleClientDisconnect(DmUserHandle user)
    {
      HandleMessage(StateMessage.ClientDisconnected, user);
    }
  }
}
