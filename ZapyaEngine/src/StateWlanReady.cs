/*
 * Waiting state in which the engine listens for WLAN invitations. Invitations are passed to
 * Engine's OnInteractDelegate when one is set. The worker moves to Failed when the WLAN listener
 * is not running. Adapter events send the engine back to Idle when neither adapter is enabled, or
 * when a Bluetooth connection becomes enabled or disabled.
 */
using ZapyaUtilities;
using loggers;

namespace ZapyaEngine
{
    class StateWlanReady : State
    {
        public StateWlanReady(IStateContext stateContext) : base(StateID.WlanReady, stateContext){}
        

        public override void HandleMessage(StateMessage message, object var)
        {
            switch (message)
            {
                case StateMessage.WlanInviteReceived:      // 接收到邀请消息
                    if (Engine.Instance.OnInteractDelegate != null)
                    {
                        Engine.Instance.OnInteractDelegate(message, var);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// 重写网络事件回调方法
        /// </summary>
        /// <param name="type">网络类型</param>
        /// <param name="status">网络状态</param>
        /// <param name="var"></param>
        public override void HandleNiEvent(DmNiType type, DmNiStatus status, object var)
        {
            ///获取网卡事件处理管理实例
            var niManager = Context.GetNiManager();
            // Checked on every adapter event, whatever its type, using the manager's current
            // statuses rather than the event's status argument.
            if ((niManager.WifiStatus != DmNiStatus.DM_NIC_ENABLED) && (niManager.EthernetStatus != DmNiStatus.DM_NIC_ENABLED))
            {
                Transition(StateID.Idle, 
                    StateTransitionCause.EngineStart, null);
                return;
            }
            // 蓝牙连接状态变化
            if (type == DmNiType.DM_NI_Blue_Connection)
            {
                // A Bluetooth event with any other status, or a non-Bluetooth event while an
                // adapter is enabled, leaves the state unchanged.
                if (status == DmNiStatus.DM_NIC_DISABLED || status == DmNiStatus.DM_NIC_ENABLED)
                {
                    Transition(StateID.Idle,
                        StateTransitionCause.EngineStart,
                        null);
                }
            }
        }

        /// <summary>
        /// 重写工作方法
        /// </summary>
        /// <param name="reason"></param>
        /// <param name="var"></param>
        protected override void Worker_DoWork(StateTransitionCause cause, object var)
        {
            // 检查无线局域网监听
            // If the WLAN listener is not running, invites cannot arrive, so the state moves to
            // Failed.
            if (!WlanManager.Instance.WlanListenerRunning)
            {
                this.Transition(StateID.Failed, StateTransitionCause.StartWlanFailed, null);
                return;
            }
        }

        public override void Entry(StateTransitionCause cause, object var)
        {
            // Cleared before base.Entry, as in StatePreStarting, so no stale members carry over.
            ZapyaUtilities.DmUserHandleManager.Instance.Clear();
            base.Entry(cause, var);
        }
    }
}
