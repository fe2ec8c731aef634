/*
 * Idle state of the engine state machine. On EngineStart its worker moves straight to PreStarting,
 * and any other cause does nothing, so entering Idle after a stop or failure starts no new work.
 * While idle, only WlanInviteReceived messages are acted on: they go, with their payload, to the
 * engine's interaction delegate.
 */
using loggers;

namespace ZapyaEngine
{
	internal class StateIdle : State
	{
		public StateIdle(IStateContext stateContext) : base(StateID.Idle, stateContext){}

		public override void HandleMessage(StateMessage message, object var)
		{
			switch (message)
			{
				case StateMessage.WlanInviteReceived :
					// With no delegate attached the invite is dropped, since nothing else in this
					// state handles it.
					if (Engine.Instance.OnInteractDelegate != null)
					{
						Engine.Instance.OnInteractDelegate(message, var);
					}
					break;
			}
		}

		protected override void Worker_DoWork(StateTransitionCause cause, object obj)
		{	
			switch (cause)
			{
				case StateTransitionCause.EngineStart:
					Transition(StateID.PreStarting, cause);
					break;
				
				case StateTransitionCause.EngineStop:
					break;
				
				case StateTransitionCause.EngineSuspend:
					break;
				
				case StateTransitionCause.EngineResume:
					break;
				
				case StateTransitionCause.UserInviteOthers:
					break;
				
				case StateTransitionCause.UserQuitGroup:
					break;
				
				case StateTransitionCause.UserJoinWlan:
					break;
				
				case StateTransitionCause.UserJoinHot:
					break;
				
				case StateTransitionCause.UserCancelJoin:
					break;
				
				case StateTransitionCause.NoMember:
					break;
				
				case StateTransitionCause.UserInviteFailed:
					break;
				
				case StateTransitionCause.DriverStartHotspotFailed:
					break;
				
				case StateTransitionCause.StartHotspotFailed:
					break;
				
				case StateTransitionCause.StartHotspotTimeout:
					break;
				
				case StateTransitionCause.StartWlanFailed:
					break;
				
				case StateTransitionCause.AllFailed:
					break;
				
				case StateTransitionCause.JoinGroupHotFailed:
					break;
				
				case StateTransitionCause.JoinGroupTimeout:
					break;
				
				case StateTransitionCause.JoinGroupAckError:
					break;
				
				case StateTransitionCause.JoinGroupNackError:
					break;
				
				case StateTransitionCause.JoinGroupRejected:
					break;
				
				case StateTransitionCause.CommonError:
					break;
				
			}
		}

		public override void Entry(StateTransitionCause cause, object var)
		{
			base.Entry(cause, var);
		}
	}
}
