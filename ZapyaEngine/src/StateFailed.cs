using ZapyaUtilities;

namespace ZapyaEngine
{
    /// <summary>
    /// Terminal state after a start failure; it only forwards invites to the UI and leaves once a
    /// network event arrives.
    /// </summary>
    public class StateFailed : State
    {
        /// <summary>
        /// 启动失败状态 is hotspot starting failed 
        /// </summary>
        /// <param name="stateContext"></param>
        public StateFailed(IStateContext stateContext) : base(StateID.Failed, stateContext)
        {
        }

        /// <summary>
        /// 处理远程消息
        /// </summary>
        /// <param name="message"></param>
        /// <param name="var"></param>
        public override void HandleMessage(StateMessage message, object var)
        {
            switch (message)
            {
                case StateMessage.WlanInviteReceived:      // 接收到邀请消息
                    if(Engine.Instance.OnInteractDelegate != null)
                    {
                        // The delegate is checked for null first because no UI may have subscribed
                        // yet, and an invite is dropped silently in that case.
                        Engine.Instance.OnInteractDelegate(message, var);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// 工作
        /// </summary>
        protected override void Worker_DoWork(StateTransitionCause cause, object var)
        {
            // no logic
        }

        /// <summary>
        /// 接收到网络可用事件
        /// </summary>
        /// <param name="type"></param>
        /// <param name="status"></param>
        /// <param name="var"></param>
        public override void HandleNiEvent(DmNiType type, DmNiStatus status, object var)
        {
            // Every network event except a Wi-Fi-to-Ethernet change restarts from Idle, whatever
            // the status value is.
            if (type != DmNiType.DM_NI_Wifi_To_Eth)
            {
                Transition(StateID.Idle,
                    StateTransitionCause.EngineStart,
                    null);
            }
        }
    }
}
