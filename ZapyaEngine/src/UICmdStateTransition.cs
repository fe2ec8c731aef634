/*
 * Wraps a requested state change as a UI command: the target state, its cause and an optional
 * payload go into the parameter dictionary, and UICmdDelegates.StateTransition carries it out.
 */
using System;
using System.Collections.Generic;

namespace ZapyaEngine
{
	public class UICmdStateTransition : UICmd
	{
		public UICmdStateTransition(StateID to, StateTransitionCause cause, Object var = null) : base(UICmdType.StateTransition)
		{
			Dictionary<string, object> dictionary = new Dictionary<string, object>();
			dictionary[UICmdParametersKey.TransitionID] = to;
			dictionary[UICmdParametersKey.TransitionReason] = cause;
			dictionary[UICmdParametersKey.TransitionVar] = var;
			Parameters = dictionary;
			ExecutionDelegate = new UICmdExecutionDelegate(UICmdDelegates.StateTransition);
		}
	}
}
