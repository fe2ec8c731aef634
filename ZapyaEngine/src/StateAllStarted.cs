/*
 * Host state for when the hotspot is up and a LAN link (Wi-Fi or Ethernet) is also connected; it
 * keeps all group hosting from StateHotSpotStarted and adds only its own transitions. Moving
 * between this state and HotSpotStarted keeps the group alive, because Entry with LanConnected
 * skips base.Entry and Exit with LanDisconnected skips base.Exit, and HotSpotStarted has matching
 * early returns for those causes. Network events decide whether to drop back to HotSpotStarted, go
 * to Idle, or fall to WlanReady.
 */
using System.Timers;

using ZapyaUtilities;

using loggers;

namespace ZapyaEngine
{
    public class StateAllStarted : StateHotSpotStarted
    {
        #region members
        public StateAllStarted(IStateContext context)
            : base(StateID.AllStarted, context)
        {
        }

        /// <summary>
        /// WLAN invites go straight to the UI delegate and are dropped if none is set; every other
        /// message falls through to the hotspot and group handling.
        /// </summary>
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

        public override void HandleNiEvent(DmNiType type, DmNiStatus status, object var)
        {
            if (type == DmNiType.WIFI && status == DmNiStatus.ENGINE_QUIT)
            {
                Transition(StateID.Idle, StateTransitionCause.EngineStart);
                return;
            }

            // Once LAN is gone on both interfaces, the state reverts to HotSpotStarted. This test
            // runs before the hotspot-failure check, so a failure event that arrives with no LAN
            // also lands in HotSpotStarted.
            DmNiEventManager niManager = Context.GetNiManager();
            if (niManager.WifiStatus != DmNiStatus.CONNECTED && niManager.EthernetStatus != DmNiStatus.CONNECTED)
            {
                Transition(StateID.HotSpotStarted, StateTransitionCause.LanDisconnected);
            }
            else if (type == DmNiType.HOTSPOT_START_FAILED && status == DmNiStatus.ENGINE_QUIT)
            {
                // Unlike HotSpotStarted, which goes to Failed, a hotspot failure here goes to
                // WlanReady.
                Transition(StateID.WlanReady, StateTransitionCause.StartHotspotFailed);
            }
        }

        public override void Entry(StateTransitionCause cause, object var)
        {
            switch (cause)
            {
                case StateTransitionCause.LanConnected:
                    {
                        // Coming from HotSpotStarted, the group is already running, so only the
                        // WLAN listener is checked. If the listener is down, the state goes back
                        // with LanDisconnected, a cause for which neither state tears down or
                        // rebuilds anything.
                        bool listening = WlanManager.Instance.WlanListenerRunning;
                        if (!listening)
                        {
                            Transition(StateID.HotSpotStarted, StateTransitionCause.LanDisconnected);
                        }
                    }
                    break;

                default:
                    // Any other cause needs the full hotspot and group setup from the base class
                    // before the listener check.
                    base.Entry(cause, var);
                    {
                        bool listening = WlanManager.Instance.WlanListenerRunning;
                        if (!listening)
                        {
                            loger.Instance.Info("wlan not listen");
                            Transition(StateID.HotSpotStarted, StateTransitionCause.LanDisconnected);
                        }
                    }
                    break;
            }
        }

        public override void Exit(StateTransitionCause cause, object var = null)
        {
            // LanDisconnected leads to HotSpotStarted, whose Entry skips setup, so teardown is
            // skipped here to keep the timer, the members and the hotspot running.
            if (cause == StateTransitionCause.LanDisconnected)
            {
                return;
            }

            base.Exit(cause, var);
        }
        #endregion //members
    }
}
