/*
 * Host state while this machine's hotspot runs with no LAN link. It keeps all group hosting from
 * StateGroupStarted, marks the local user as the hotspot and watches network events. A LAN
 * connection made while there are no members yet moves the engine to AllStarted. How much is torn
 * down on leaving depends on the transition cause.
 */
using System.Timers;

using ZapyaUtilities;

using loggers;

namespace ZapyaEngine
{
    public class StateHotSpotStarted : StateGroupStarted
    {
        #region members
        public StateHotSpotStarted(IStateContext stateContext)
            : base(StateID.HotSpotStarted, stateContext)
        {
        }

        public StateHotSpotStarted(StateID id, IStateContext stateContext)
            : base(id, stateContext)
        {
        }

        public override void HandleMessage(StateMessage message, object var)
        {
            switch (message)
            {
                case StateMessage.WlanInviteReceived:
                    {
                        if (Engine.Instance.OnInteractDelegate != null)
                        {
                            Engine.Instance.OnInteractDelegate(message, var);
                        }
                    }
                    break;

                default:
                    base.HandleMessage(message, var);
                    break;
            }
        }

        /// <summary>
        /// Only reports the status text; the setup itself happens in Entry.
        /// </summary>
        protected override void Worker_DoWork(StateTransitionCause cause, object var)
        {
            Context.Update("HotSpot started");
        }

        public override void HandleNiEvent(DmNiType type, DmNiStatus status, object var)
        {
            if (type == DmNiType.WIFI && status == DmNiStatus.ENGINE_QUIT)
            {
                Transition(StateID.Idle, StateTransitionCause.EngineStart);
            }
            // stateHotSpotStarted_WaitToNotify
            else if (type == DmNiType.ETHERNET || type == DmNiType.WIFI)
            {
                // The move to AllStarted happens only while no remote members are connected; with
                // members present, the state stays put.
                if (status == DmNiStatus.CONNECTED && DmUserHandleManager.Instance.RemoteUserList.Count == 0)
                {
                    Transition(StateID.AllStarted, StateTransitionCause.LanConnected);
                }
            }
            else if (type == DmNiType.HOTSPOT_START_FAILED && status == DmNiStatus.ENGINE_QUIT)
            {
                // A hotspot failure in this state goes to Failed.
                Transition(StateID.Failed, StateTransitionCause.StartHotspotFailed);
            }
        }

        public override void Exit(StateTransitionCause cause, object var = null)
        {
            // Each exit cause tears down a different amount. EngineStop and UserJoinWlan stop the
            // group asynchronously, NetworkRepair does not stop the hotspot, EngineSuspend skips
            // base.Exit and only clears the flag, and any other cause stops the hotspot
            // synchronously.
            if (cause == StateTransitionCause.EngineStop)
            {
                // Leave Group
                base.Exit(cause, var);
                NetworkManager.Instance.StopHotSpotGroupAsync();
                Engine.Instance.IsHotspotStarted = false;
            }
            else if (cause == StateTransitionCause.EngineSuspend)
            {
                Engine.Instance.IsHotspotStarted = false;
            }
            else if (cause == StateTransitionCause.LanConnected)
            {
                // LanConnected leads to AllStarted, which shares this group, so nothing is torn
                // down.
                return;
            }
            else if (cause == StateTransitionCause.UserJoinWlan)
            {
                base.Exit(cause, var);
                NetworkManager.Instance.StopHotSpotGroupAsync();
                Engine.Instance.IsHotspotStarted = false;
            }
            else if (cause == StateTransitionCause.NetworkRepair)
            {
                base.Exit(cause, var);
                Engine.Instance.IsHotspotStarted = false;
            }
            else
            {
                // Leave Group
                base.Exit(cause, var);
                NetworkManager.Instance.StopHotSpotGroupSync();
                Engine.Instance.IsHotspotStarted = false;
            }
        }

        public override void Entry(StateTransitionCause cause, object var)
        {
            // Returning from AllStarted with LanDisconnected finds the group already set up, so
            // the setup is skipped.
            if (cause == StateTransitionCause.LanDisconnected)
            {
                return;
            }

            base.Entry(cause, var);
            DmUserHandleManager.Instance.HotspotMeType = DmUserHandle.MEMBER_TYPE.HOTSPOT;
            Engine.Instance.IsHotspotStarted = true;
            // Hotspot detection is opened last, after base.Entry has started the heartbeat timer
            // and the engine has recorded the hotspot as started.
            DmNiEventManager.Instance.OpenHotspotDetect();
        }
        #endregion //members
    }
}
