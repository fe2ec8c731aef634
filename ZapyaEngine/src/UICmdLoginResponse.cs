/*
 * Builds a LoginResponse UI command that carries the login packet and the grant decision under
 * their parameter keys, to be run by UICmdDelegates.HandleLoginRequest.
 */
using System.Collections.Generic;
using ZapyaUtilities;

namespace ZapyaEngine
{
	public class UICmdLoginResponse : UICmd
	{
		public UICmdLoginResponse(DmTcpPacket packet, bool granted) : base(UICmdType.LoginResponse)
		{
			Dictionary<string, object> dictionary = new Dictionary<string, object>();
			dictionary[UICmdParametersKey.LoginPkt] = packet;
			dictionary[UICmdParametersKey.LoginGranted] = granted;
			Parameters = dictionary;
			ExecutionDelegate = new UICmdExecutionDelegate(UICmdDelegates.HandleLoginRequest);
		}
	}
}
