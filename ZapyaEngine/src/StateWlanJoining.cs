/*
 * Joins a group hosted by a WLAN user. The worker takes the DmWlanUser from Var, marks the local
 * handle as an invited member and sends the join request to the user's IP and port. It then waits
 * for cancellation or a timeout that moves to Failed with JoinGroupTimeout. IPAddress.Parse throws
 * if the user's Ip is not a valid address.
 */
using System.Net;
using System.Threading;
using loggers;
using ZapyaUtilities;

namespace ZapyaEngine
{
	public class StateWlanJoining : StateGroupJoining
	{
		public StateWlanJoining(IStateContext stateContext) : base(StateID.WlanJoining, stateContext)
		{
		}

		protected override void Worker_DoWork(StateTransitionCause cause, object var)
		{
			Context.Update("Wlan joining...");
			DmWlanUser user = (DmWlanUser)Var;
			connectingHostName = user.Nick;
			DmUserHandleManager.Instance.LanMeType = DmUserHandle.MEMBER_TYPE.INVITED_USER;
			NetworkManager.Instance.JoinWlanGroup(IPAddress.Parse(user.Ip), user.Port);
			int timer = 0;
			while (true)
			{
				if (Cancel)
				{
					return;
				}
				else if (timer++ >= 200) // 20 seconds host no response
				{
					loger.Instance.Debug("Host ignored the login request");
					Transition(StateID.Failed, StateTransitionCause.JoinGroupTimeout, user.Nick);
					return;
				}
				Thread.Sleep(100);
			}
		}

		protected override void TransitionToJoinedState()
		{
			Transition(StateID.WlanJoined, StateTransitionCause.UserJoinWlan);
		}
	}
}
