/*
 * Builds a SendFile UI command holding the file paths and an optional target handle, null by
 * default, for UICmdDelegates.SendFiles to run.
 */
using System;
using System.Collections.Generic;
using ZapyaUtilities;

namespace ZapyaEngine
{
	public class UICmdSendFile : UICmd
	{
		public UICmdSendFile(String[] path, DmUserHandle target = null) : base(UICmdType.SendFile)
		{
			Dictionary<string, object> dictionary = new Dictionary<string, object>();
			dictionary[UICmdParametersKey.SendFilePath] = path;
			dictionary[UICmdParametersKey.SendFileTarget] = target;
			Parameters = dictionary;
			ExecutionDelegate = new UICmdExecutionDelegate(UICmdDelegates.SendFiles);
		}
	}
}
