/*
 * Defines a UI command that carries a type, a parameter object and an optional delegate, plus a
 * shared set of string keys for parameters passed between engine and UI. Execute runs the delegate
 * with Parameters and stores its return value in Result.
 */
using System;

namespace ZapyaEngine
{
    public class UICmd
    {
        public UICmdType Type { get; set; }
        public object Parameters { get; set; }
        public bool Result { get; set; }

        public UICmdExecutionDelegate ExecutionDelegate { get; set; }

        public UICmd(UICmdType type, object parameters = null, UICmdExecutionDelegate delegator = null)
        {
            this.Type = type;
            this.Parameters = parameters;
            this.ExecutionDelegate = delegator;
            // Result stays false when there is no delegate, since Execute then does nothing. Each
            // call with a delegate overwrites it.
            this.Result = false;
        }
        public virtual void Execute()
        {
            if(ExecutionDelegate != null)
            {
                Result = ExecutionDelegate(Parameters);
            }
        }   
    }

    /// 用于引擎操控UI时，给界面传递的参数
    /// <summary>
    /// 参数键值类，实现全局统一，避免设计不同命名参数
    /// </summary>
    public static class UICmdParametersKey
    {
        public static readonly string TransitionID = "ID"; // 转变状态传递的状态ID
        public static readonly string TransitionReason = "REASON"; // 转变状态传递的引擎状态转变的原因
        public static readonly string TransitionVar = "VAR"; // 转变状态传递的辅助对象

        /// <summary>
        /// Several keys share a value. SendFilePath and SendDirPath are both "PATH", and the three
        /// TARGET keys are equal. SendFileAsHost, SendDirAsHost, GroupResponseIsAck and
        /// TransferMessageAsHost are all "ISHOST", so a dictionary holding two of them keeps one
        /// value.
        /// </summary>
        public static readonly string SendFilePath = "PATH"; // 发送文件传递的路径
        public static readonly string SendFileAsHost = "ISHOST"; // 发送文件传递角色
        public static readonly string SendFileTarget = "TARGET"; // 发送文件传递目标地址

        public static readonly string EvictTarget = "TARGET"; // 驱逐群成员传递目标地址

        public static readonly string SendDirPath = "PATH"; // 发送目录传递的路径
        public static readonly string SendDirAsHost = "ISHOST"; // 发送目录传递角色
        public static readonly string SendDirTarget = "TARGET"; // 发送目录传递目标地址

        public static readonly string GroupResponseUser = "USER"; // 群响应传递的人员
        public static readonly string GroupResponseIsAck = "ISHOST"; // 群响应传递的应答状态

        public static readonly string TransferHistory = "HISTROY"; // 传输历史对象

        public static readonly string TransferMessageCmd = "CMD"; // 传输消息命令
        public static readonly string TransferMessageAsHost = "ISHOST"; // 传输消息角色

        // login相关对象
        public static readonly string LoginPkt = "PACKET"; // 登录数据包
        public static readonly string LoginGranted = "GRANTED"; // 登录是否被允许

        //聊天内容json串解析组装的key值
        public static readonly string Content = "content";
        public static readonly string Type = "type";
        public static readonly string Subtype = "subtype";
    }
}
