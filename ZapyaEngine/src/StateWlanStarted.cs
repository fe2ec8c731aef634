/*
 * Host-side state after a WLAN invite goes out. Entry resets the tick counter and marks the local
 * handle as the local user, and the worker reports "Wlan started". The state returns to Idle with
 * NoMember when the last remote user logs out or is evicted, or with UserInviteFailed when enough
 * timer ticks pass with no remote user.
 */
using System;
using System.Linq;
using loggers;
using ZapyaUtilities;

namespace ZapyaEngine
{
	internal class StateWlanStarted : StateGroupStarted
	{
		private int timerCnt;

		public StateWlanStarted(IStateContext stateContext) : base(StateID.WlanStarted, stateContext)
		{
		}

		protected override void Worker_DoWork(StateTransitionCause cause, object var)
		{
			Context.Update("Wlan started");
		}

		public override void HandleMessage(StateMessage message, object var)
		{
			base.HandleMessage(message, var);
			if (message == StateMessage.LogoutReceived || message == StateMessage.EvictUser)
			{
				// Checked after the base handler, so it applies once that handler has processed
				// the logout or eviction.
				if (DmUserHandleManager.Instance.RemoteUserList.Count <= 0)
				{
					Transition(StateID.Idle, StateTransitionCause.NoMember);
				}
			}
		}

		protected override void TimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			loger.Instance.Debug("[WlanStarted] Enter TimerElapsed");
			base.TimerElapsed(sender, e);
			this.timerCnt++;
			// After 5 timer ticks with nobody joined, the invite counts as failed. timerCnt starts
			// again on every Entry.
			if (this.timerCnt >= 5)
			{
				// Once anyone has joined, later ticks return here, so the invite timeout does not
				// fire while remote users remain.
				if (DmUserHandleManager.Instance.RemoteUserList.Count > 0)
				{
					return;
				}
				loger.Instance.Info("User invite wlan failed,timeout");
				this.Transition(StateID.Idle, StateTransitionCause.UserInviteFailed);
			}
		}

		public override void Exit(StateTransitionCause cause, object var = null)
		{
			base.Exit(cause, var);

		}

		public override void Entry(StateTransitionCause cause, object var)
		{
			base.Entry(cause, var);
			this.timerCnt = 0;
			DmUserHandleManager.Instance.LanMeType = DmUserHandle.MEMBER_TYPE.LOCAL_USER;
		}
	}
}
