/*
 * Defines the UI command kinds, numbered from zero, and a delegate that runs a command on an
 * untyped argument and returns a bool.
 */
using System;

namespace ZapyaEngine
{
    public enum UICmdType : int
    {
        StateTransition = 0,
        SendFile,
        SendDir,
        GroupResponse,
        TransferMessage,
        EvictUser,
        LoginResponse,
        SendChatMsg
    };

    public delegate bool UICmdExecutionDelegate(Object parameters);

}
