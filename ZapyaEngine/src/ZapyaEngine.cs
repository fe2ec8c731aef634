/*
 * Defines the shared vocabulary of the engine's state handling. It declares byte-sized state and
 * message enums and an int-based transition-cause enum, all numbered from zero in declaration
 * order. It also declares an interface through which a context moves to a state with a cause,
 * takes updates and hands out its DmNiEventManager, plus a parameterless delegate type.
 */
using System;

using ZapyaEngine;
using ZapyaEngine.ViewModel;

using ZapyaUtilities;
using ZapyaUtilities.PreferenceManager;

namespace ZapyaEngine
{
    #region Enum definition
   
    public enum StateID : byte
    {
        Idle = 0,
        Failed,
        PreStarting,
        HotSpotStarting,
        HotSpotStarted,
        HotSpotJoining,
        HotSpotJoined,
        WlanStarting,
        WlanStarted,
        WlanJoining,
        WlanJoined,
        WlanReady,
        AllStarting,
        AllStarted,

        /// <summary>
        /// EndOfStateID is 14, since Idle is 0 and each member counts up by one; HotSpotStoping,
        /// HotSpotStoped and StartProcessCE after it get 15, 16 and 17.
        /// </summary>
        EndOfStateID,
        HotSpotStoping,
        HotSpotStoped,
        StartProcessCE
    };

    /*Refer to table 7.4E-1 Local State Transition Causes of Beam++ Specification*/
    public enum StateTransitionCause : int
    {
        /// <summary>
        /// Values follow declaration order from 0 to 32 (UserStopHotSpot), so inserting a member
        /// shifts every later value.
        /// </summary>
        EngineStart = 0,
        EngineStop,
        EngineSuspend,
        EngineResume,

            UserInviteOthers,
            UserQuitGroup,
            UserJoinWlan,
            UserJoinHot,
            UserCancelJoin,

            NoMember,
            UserInviteFailed,
            DriverStartHotspotFailed,
            StartHotspotFailed,
            StartHotspotTimeout,
            StartWlanFailed,

            AllFailed,
            JoinGroupHotFailed,
            JoinGroupTimeout,
            JoinGroupAckError,
            JoinGroupNackError,
            JoinGroupRejected,
            JoinGroupKeyMismatch,

            WifiEnabled,
            WifiDisabled,
            LanConnected,
            LanDisconnected,

            NetworkRepair,
            NetCardAllDisabled,
            WinXp,
            WmiDisabled,
            CommonError,

            UserStartHoptSpot,
            UserStopHotSpot
    };

    public enum StateMessage : byte
    {
        UserQuit = 0,

        LoginReqReceived,
        LoginReqGranted,
        LoginAckRespReceived,
        LoginNackRespReceived,
        LoginConfirmationReceived,

        LogoutReceived,
        WlanInviteReceived,
        WlanInviteAccepted,
        ClientHeartBeatReceived,
        HostHeartBeatReceived,
        UserProtocolMsgReceived,
        FspMsgReceived,
        FwdMsgReceived,
        EvictUser,
        ChatMsgReceived,		
        EvictMember,
        ClientDisconnected,
        ControlMsgReceived,

        /// <summary>
        /// EndOfStateMessage is 19, one past ControlMsgReceived.
        /// </summary>
        EndOfStateMessage
    }

    public interface IStateContext
    {
        /// <summary>
        /// var defaults to null, so callers may pass just the target state and the cause.
        /// </summary>
        void Transition(StateID stateTo, StateTransitionCause reason,object var = null);
        void Update(object obj);
        DmNiEventManager GetNiManager();
    }
 
    public delegate void FileSendDelegates();
    #endregion

}
