/*
 * Brings up the hotspot in the state's background work and moves on according to the outcome:
 * HotSpotStarted on success (keeping the entry cause), WlanReady on a driver failure, and Failed
 * otherwise. Each attempt stores its result code in Engine.Instance.StartHotspotResult before the
 * transition, and the UI command hooks do nothing during startup.
 */
using System;

using ZapyaUtilities;

using loggers;

namespace ZapyaEngine
{
    public class StateHotSpotStarting : State
    {
        #region members
        public StateHotSpotStarting(IStateContext stateContext)
            : base(StateID.HotSpotStarting, stateContext)
        {
        }

        public StateHotSpotStarting(StateID id, IStateContext stateContext)
            : base(id, stateContext)
        {
        }

        /// <summary>
        /// Returns 6 when Utilities.IsOpponentRunning is true and 5 when the named service is not
        /// running and cannot be started; otherwise it returns NetworkManager's code. Result starts
        /// at 2, so an exception yields 2.
        /// </summary>
        protected virtual int StartHotspot()
        {
            int result = 2;
            try
            {
                if (Utilities.IsOpponentRunning())
                {
                    return 6;
                }

                if (!Utilities.IsServiceRunning("ZapyaService"))
                {
                    if (!Utilities.StartService("ZapyaService"))
                    {
                        return 5;
                    }
                }

                // The QR code shows what this hotspot hosts, so a name or password changed since
                // the engine started is taken up here.
                Engine.Instance.SsidName = NetworkManager.Instance.GenerateHotspotSSID();
                Engine.Instance.HotspotPwd = IniFile.Instance.GetHotspotPwd();
                result = NetworkManager.Instance.StartHotspot();
            }
            catch (Exception ex)
            {
                loger.Instance.Error(ex.Message);
            }

            return result;
        }

        protected override void Worker_DoWork(StateTransitionCause cause, object var)
        {
            try
            {
                Context.Update("HotSpot starting...");
                int result = StartHotspot();
                Engine.Instance.StartHotspotResult = result;

                if (result == (int)StartHotSpotResult.Normal)
                {
                    // The cause this state was entered with is passed on to HotSpotStarted.
                    Transition(StateID.HotSpotStarted, Cause);
                }
                else if (result == (int)StartHotSpotResult.Timeout)
                {
                    Transition(StateID.Failed, StateTransitionCause.StartHotspotTimeout);
                }
                else if (result == (int)StartHotSpotResult.DriverFailed)
                {
                    // A driver failure falls back to WlanReady instead of Failed.
                    Transition(StateID.WlanReady, StateTransitionCause.DriverStartHotspotFailed);
                }
                else
                {
                    Transition(StateID.Failed, StateTransitionCause.StartHotspotFailed);
                }
            }
            catch (Exception ex)
            {
                // An exception here is only logged, and the state can be left without a
                // transition.
                loger.Instance.Error(ex.Message);
            }
        }

        /// <summary>
        /// Both UI command hooks are overridden as no-ops while the hotspot is starting.
        /// </summary>
        public override void PreExecute(UICmd cmd)
        {
        }

        public override void PostExecute(UICmd cmd)
        {
        }
        #endregion //members
    }
}
