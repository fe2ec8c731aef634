/*
 * Decides where the engine goes after startup from the Ethernet and Wi-Fi statuses reported by the
 * context's adapter manager. Entry clears the user list. The worker records the connection status,
 * runs a network repair when the cause is NetworkRepair, then applies the adapter rules. Both
 * adapters unavailable leads to Failed, and the other combinations lead to WlanReady with a cause
 * naming the usable adapter. On Windows XP some combinations make no transition at all.
 */
using loggers;

namespace ZapyaEngine
{
    public class StatePreStarting : State
    {
        public StatePreStarting(IStateContext context) : base(StateID.PreStarting, context)
        {
            
        }

        private void HandleEngineStart()
        {
            var niManager = Context.GetNiManager();

            //含0网卡的处理
            if(ZapyaUtilities.Utilities.IsWindowsXp)
            {
                // On XP one enabled adapter of either kind is enough, and the cause is WinXp
                // whichever adapter it is.
                if(niManager.EthernetStatus == ZapyaUtilities.DmNiStatus.DM_NIC_ENABLED 
                    || niManager.WifiStatus == ZapyaUtilities.DmNiStatus.DM_NIC_ENABLED)
                {
                    Transition(StateID.WlanReady, StateTransitionCause.WinXp, null);
                    return;
                }
                // 只有0网卡的处理 
                else if((niManager.WifiStatus == ZapyaUtilities.DmNiStatus.DM_NIC_DISABLED || niManager.WifiStatus == ZapyaUtilities.DmNiStatus.DM_NOT_VISIBLE))
                {
                    
                    if((niManager.EthernetStatus == ZapyaUtilities.DmNiStatus.DM_NIC_DISABLED  || niManager.EthernetStatus == ZapyaUtilities.DmNiStatus.DM_NOT_VISIBLE))
                    {
                        Transition(StateID.Failed, StateTransitionCause.NetCardAllDisabled, null);
                    }
                }
                // On XP, when neither adapter is enabled but Wi-Fi is not in the DM_NIC_DISABLED or
                // not-visible status, no transition is made at all.
                return;
            }
            else
            {
                
                // Outside XP, DM_NIC_DISABLED and DM_NOT_VISIBLE both count as unavailable; any mix not
                // matched below falls through to EngineStart.
                if((niManager.WifiStatus == ZapyaUtilities.DmNiStatus.DM_NIC_DISABLED || niManager.WifiStatus == ZapyaUtilities.DmNiStatus.DM_NOT_VISIBLE)
                    && (niManager.EthernetStatus == ZapyaUtilities.DmNiStatus.DM_NIC_DISABLED || niManager.EthernetStatus == ZapyaUtilities.DmNiStatus.DM_NOT_VISIBLE))
                {
                    Transition(StateID.Failed, StateTransitionCause.NetCardAllDisabled, null);
                    return;
                }
                //wifi disabled，eth可用，给界面提示，讨论决定，不开热点，可以正常使用，走step1
                if((niManager.WifiStatus == ZapyaUtilities.DmNiStatus.DM_NIC_DISABLED || niManager.WifiStatus == ZapyaUtilities.DmNiStatus.DM_NOT_VISIBLE)
                    && niManager.EthernetStatus == ZapyaUtilities.DmNiStatus.DM_NIC_ENABLED)
                {
                    Transition(StateID.WlanReady, StateTransitionCause.WifiDisabled, null);
                    return;
                }
                //eth disabled，wifi可用
                if((niManager.EthernetStatus == ZapyaUtilities.DmNiStatus.DM_NIC_DISABLED || niManager.EthernetStatus == ZapyaUtilities.DmNiStatus.DM_NOT_VISIBLE)
                    && niManager.WifiStatus == ZapyaUtilities.DmNiStatus.DM_NIC_ENABLED)
                {
                    Transition(StateID.WlanReady, StateTransitionCause.WifiEnabled, null);
                    return;
                }
            }
            // Reached only from the non-XP branch, since the XP branch returns on every path. With
            // both adapters DM_NIC_ENABLED, for example, none of the three checks match and this
            // line runs.
            Transition(StateID.WlanReady, StateTransitionCause.EngineStart, null);
        }
        protected override void Worker_DoWork(StateTransitionCause cause, object var)
        {
           // Runs first, before the optional repair below changes the network.
           ZapyaUtilities.RecoveryPoint.Instance.SaveConnectionStatus();  // 记录网络状态
            if (cause == StateTransitionCause.NetworkRepair)
            {
                // 一键修复网络的点击事件
                ZapyaUtilities.ApiClient.EventApi.AddEventAsync(2110, "one key rescue");
                // The repair is started before HandleEngineStart reads the adapter statuses.
                ZapyaUtilities.NetworkManager.Instance.AutoRepair(); // 一键修复网络
            }
            this.HandleEngineStart(); // 处理进入不同引擎状态
        }

        public override void Entry(StateTransitionCause cause, object var)
        {
            // Cleared before base.Entry so no members from an earlier group remain when the state
            // begins.
            ZapyaUtilities.DmUserHandleManager.Instance.Clear();
            base.Entry(cause, var);
        }
    }
}
