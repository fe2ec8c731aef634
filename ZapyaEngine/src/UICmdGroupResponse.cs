using System.Collections.Generic;

namespace ZapyaEngine
{
  /// <summary>
  /// Stores the user and ack flag; execution goes to GroupResponse.
  /// </summary>
  public class UICmdGroupResponse : UICmd
  {
    public UICmdGroupResponse(object user, bool isAck) : base(UICmdType.GroupResponse, null, null)
    {
      Dictionary<string, object> parameters = new Dictionary<string, object>();
      parameters[UICmdParametersKey.GroupResponseUser] = user;
      parameters[UICmdParametersKey.GroupResponseIsAck] = isAck;
      Parameters = parameters;
      ExecutionDelegate = UICmdDelegates.GroupResponse;
    }
  }
}
