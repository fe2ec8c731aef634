/*
 * Starts the hotspot on the state's worker and picks the next state from the integer result. The
 * result is also stored on Engine.Instance and logged. A Normal result moves to AllStarted, and
 * Timeout moves to Failed with StartHotspotTimeout. Every other result returns to WlanReady with
 * EngineStart, including a missing Wi-Fi card, a hotspot made by someone else or any unlisted
 * code.
 */
using loggers;

namespace ZapyaEngine
{
    public class StateAllStarting : StateHotSpotStarting
    {
        public StateAllStarting(IStateContext context) : base(StateID.AllStarting, context)
        {
            
        }
        protected override void Worker_DoWork(StateTransitionCause cause, object var)
        {
            int start_hotspot_res = this.StartHotspot();
            Engine.Instance.StartHotspotResult = start_hotspot_res;
            loger.Instance.Info("start hotspot result:" + start_hotspot_res.ToString());
            // 正常开启
            if (start_hotspot_res == (int)ZapyaUtilities.StartHotSpotResult.Normal)
            {
                // Passes this.Cause, the cause stored on the state, rather than the cause argument
                // the worker received.
                Transition(StateID.AllStarted, this.Cause, null);
                return;
            }
            // 开启超时，开启热点失败
            else if (start_hotspot_res == (int)ZapyaUtilities.StartHotSpotResult.Timeout)
            {
                Transition(StateID.Failed, StateTransitionCause.StartHotspotTimeout, null);
                return;
            }
            // 无法获得wifi网卡信息
            else if (start_hotspot_res == (int)ZapyaUtilities.StartHotSpotResult.NoWifiNetCard)
            {
                Transition(StateID.WlanReady, StateTransitionCause.EngineStart, null);
                return;
            }
            // 别人创建的热点
            else if (start_hotspot_res == (int)ZapyaUtilities.StartHotSpotResult.Somebody)
            {
                Transition(StateID.WlanReady, StateTransitionCause.EngineStart, null);
                return;
            }
            else
            {
                Transition(StateID.WlanReady, StateTransitionCause.EngineStart, null);
                return;
            }
        }
    }
}
