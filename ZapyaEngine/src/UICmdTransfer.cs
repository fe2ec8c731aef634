/*
 * Builds transfer-control UI commands. One form carries a transfer history entry plus an action
 * code for HandleTransferAction, the other only an action code for HandleTransferActionNoTarget.
 * Both set TransferMessageAsHost to false.
 */
using System.Collections.Generic;
using ZapyaUtilities;

namespace ZapyaEngine
{
	public class UICmdTransfer : UICmd
	{
		/// <summary>
		/// Action codes passed as cmd; the constructors store cmd without checking it against these
		/// values, so any int is passed on.
		/// </summary>
		public const int CMD_STOP = 3;
		public const int CMD_DELETE = 2;
		public const int CMD_START = 101;
		public const int CMD_DELETE_ALL = 1001;

		public UICmdTransfer(DmTransferHistory history, int cmd) : base(UICmdType.TransferMessage)
		{
			Dictionary<string, object> dictionary = new Dictionary<string, object>();
			dictionary[UICmdParametersKey.TransferHistory] = history;
			dictionary[UICmdParametersKey.TransferMessageAsHost] = false;
			dictionary[UICmdParametersKey.TransferMessageCmd] = cmd;
			Parameters = dictionary;
			ExecutionDelegate = new UICmdExecutionDelegate(UICmdDelegates.HandleTransferAction);
		}

		public UICmdTransfer(int cmd) : base(UICmdType.TransferMessage)
		{
			Dictionary<string, object> dictionary = new Dictionary<string, object>();
			dictionary[UICmdParametersKey.TransferMessageAsHost] = false;
			dictionary[UICmdParametersKey.TransferMessageCmd] = cmd;
			Parameters = dictionary;
			ExecutionDelegate = new UICmdExecutionDelegate(UICmdDelegates.HandleTransferActionNoTarget);
		}
	}
}
