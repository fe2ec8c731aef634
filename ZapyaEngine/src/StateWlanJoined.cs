/*
 * Joined-as-WLAN-member state: its worker only reports "Wlan joined" to the context, and each
 * Entry clears InviteMessageManager after the base entry runs.
 */
using loggers;
using ZapyaUtilities;

namespace ZapyaEngine
{
	public class StateWlanJoined : StateGroupJoined
	{
		public StateWlanJoined(IStateContext stateContext) : base(StateID.WlanJoined, stateContext)
		{
		}

		protected override void Worker_DoWork(StateTransitionCause cause, object var)
		{
			Context.Update("Wlan joined");
		}

		public override void Entry(StateTransitionCause cause, object var)
		{
			base.Entry(cause, var);
			InviteMessageManager.Instance.Clear();
		}

		public override void Exit(StateTransitionCause cause, object var)
		{
			base.Exit(cause, var);
		}
	}
}
