/*
 * Packs chat content, type and subtype into the parameter dictionary and sets
 * UICmdDelegates.SendChatMsg to run it, which passes all three to NetworkManager.SendChatMessage.
 */
using System;
using System.Collections.Generic;
using ZapyaUtilities;

namespace ZapyaEngine
{
  public class UICmdSendChatMsg : UICmd
  {
    public UICmdSendChatMsg(string content, int type, int subtype) : base(UICmdType.SendChatMsg, null, null)
    {
      Dictionary<string, object> parameters = new Dictionary<string, object>();
      parameters[UICmdParametersKey.Content] = content;
      parameters[UICmdParametersKey.Type] = type;
      parameters[UICmdParametersKey.Subtype] = subtype;
      Parameters = parameters;
      ExecutionDelegate = UICmdDelegates.SendChatMsg;
    }
  }
}
