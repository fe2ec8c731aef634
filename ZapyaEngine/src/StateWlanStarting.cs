/*
 * Moves to WlanStarted with the current Cause first, then, only when Var is set, casts it to
 * DmWlanUser and sends that user a WLAN_INVITE packet.
 */
using ZapyaUtilities;

namespace ZapyaEngine
{
	public class StateWlanStarting : State
	{
		public StateWlanStarting(IStateContext stateContext) : base(StateID.WlanStarting, stateContext)
		{
		}

		protected override void Worker_DoWork(StateTransitionCause cause, object var)
		{
			Context.Update("Waiting for friends...");
			Transition(StateID.WlanStarted, Cause);
			if (Var != null)
			{
				WlanManager.Instance.SendInvitePacket(DmOpCode.WLAN_INVITE, (DmWlanUser)Var);
			}
		}
	}
}
