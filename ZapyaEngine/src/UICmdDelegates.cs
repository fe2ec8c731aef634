/*
 * Static handlers that UICmd subclasses set as their ExecutionDelegate; each takes the command's
 * parameters as a Dictionary<string, object> keyed by UICmdParametersKey and returns a bool. Some
 * route into the engine as a Transition or as a StateMessage to the current state, and the
 * transfer handlers drive DmTransferManager and notify the peer. SendDir gathers a folder's files
 * for SendFiles, which splits larger sets by category and sends each group file by file through
 * SendNormal or as one batch through SendBatch. Several handlers catch and log exceptions and then
 * return false.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Windows;
using loggers;
using ZapyaUtilities;
using ZapyaUtilities.ApiClient;

namespace ZapyaEngine
{
  public static class UICmdDelegates
  {
    /// <summary>
    /// SendFiles splits by category only above this count, and sends a category as one batch only
    /// above it as well; with 3, batching starts at four files.
    /// </summary>
    public const int BatchTransferStart = 3;
    /// <summary>
    /// Shared by every caller of SendFiles, which raises its event on each call.
    /// </summary>
    public static FileSendEventCenter fileSendEventCenter = new FileSendEventCenter();
    /// <summary>
    /// 设置状态机的转换
    /// </summary>
    /// <param name="parameters">
    /// parameters的类型为 Dictionary<string, object>，
    /// 其中的键值对包括：
    /// TransitionID:  StateID
    /// TransitionVar: object 可选
    /// </param>
    public static bool StateTransition(object parameters)
    {
      bool result = false;
      try
      {
        if (parameters != null)
        {
          StateID transitionID;
          StateTransitionCause transitionReason;
          Object transitionVar = null;
          Dictionary<string, object> UICmdParameters = (Dictionary<string, object>)parameters;
          if (UICmdParameters.ContainsKey(UICmdParametersKey.TransitionID))
          {
            transitionID = (StateID)UICmdParameters[UICmdParametersKey.TransitionID];
            // TransitionReason is read without a ContainsKey check, so a command without it throws
            // KeyNotFoundException, which the catch turns into false.
            transitionReason = (StateTransitionCause)UICmdParameters[UICmdParametersKey.TransitionReason];
            if (UICmdParameters.ContainsKey(UICmdParametersKey.TransitionVar))
            {
              transitionVar = UICmdParameters[UICmdParametersKey.TransitionVar];
            }
            Engine.Instance.Transition(transitionID, transitionReason, transitionVar);
            // True means Transition was called, even if the engine ignored it as a same-state or
            // unknown-ID request.
            result = true;
          }
        }
      }
      catch (Exception ex)
      {
        loger.Instance.Error(ex.Message);
      }
      return result;
    }

    public static bool HandleTransferActionNoTarget(object parameters)
    {
      // These casts are outside any try, so a missing key or wrong type throws to the caller
      // instead of returning false.
      Dictionary<string, object> UICmdParameters = (Dictionary<string, object>)parameters;
      bool bAsHost = (bool)UICmdParameters[UICmdParametersKey.TransferMessageAsHost];
      int transferCmdFromUI = (int)UICmdParameters[UICmdParametersKey.TransferMessageCmd];
      // CMD_DELETE_ALL removes every task on the given side; any other command value is accepted
      // and does nothing.
      if (transferCmdFromUI == UICmdTransfer.CMD_DELETE_ALL)
      {
        DmTransferManager.Instance.DeleteAllTask(bAsHost);
      }
      return true;
    }

    public static bool HandleTransferAction(object parameters)
    {
      Dictionary<string, object> UICmdParameters = (Dictionary<string, object>)parameters;
      try
      {
        // A missing key or wrong type throws into the catch below and gives false.
        DmTransferHistory info = (DmTransferHistory)UICmdParameters[UICmdParametersKey.TransferHistory];
        bool bAsHost = (bool)UICmdParameters[UICmdParametersKey.TransferMessageAsHost];
        int transferCmdFromUI = (int)UICmdParameters[UICmdParametersKey.TransferMessageCmd];
        // Backslashes become forward slashes for the message title; for example, "dir\a.txt"
        // becomes "dir/a.txt".
        string targetName = info.TargetPath.Replace("\\", "/");
        // CMD_START only restarts the download locally; no message goes to the peer.
        if (transferCmdFromUI == UICmdTransfer.CMD_START)
        {
          DmTransferManager.Instance.StartDownloadTask(info);
        }
        else
        {
          DmTransferMessage msgToSendBack = null;
          // The constructor argument depends only on the transfer direction: 0 for a received
          // transfer, 1 for any other.
          if (info.TransType == TransferType.Receive)
            msgToSendBack = new DmTransferMessage(0);
          else
            msgToSendBack = new DmTransferMessage(1);

          // Only pause and delete set a message id; any other command still sends a message with
          // the default id and parameters.
          switch (transferCmdFromUI)
          {
            case UICmdTransfer.CMD_STOP:
              DmTransferManager.Instance.StopDownloadTask(info);
              msgToSendBack.mMessageId = (int)XMessageId.FILE_CANCEL_SENDING_REQUEST;
              msgToSendBack.mParam = (int)DmOperateType.MANUAL;
              break;
            case UICmdTransfer.CMD_DELETE:
              DmTransferManager.Instance.DeleteTask(info, true);
              msgToSendBack.mMessageId = (int)XMessageId.FILE_CANCEL_REQUEST;
              msgToSendBack.mParam = (int)DmOperateType.MANUAL;
              break;
          }
          // For a failed transfer the local action above still runs but no message is sent;
          // otherwise the message goes out only if the remote device is still found by its IMEI.
          if (info.Status != TransferStatus.Failed)
          {
            msgToSendBack.mDeviceId = Utilities.GetImei();
            msgToSendBack.mKey = info.Key;
            msgToSendBack.mTitle = targetName;
            DmUserHandle userHandle = DmUserHandleManager.Instance.FindUserByImei(info.RemoteDeviceId);
            if (userHandle != null)
              NetworkManager.Instance.SendTransferMessage(msgToSendBack.ToJson(), bAsHost, userHandle);
          }
        }
        // Returns true whether or not a message was sent; only an exception gives false.
        return true;
      }
      catch (Exception ex)
      {
        loger.Instance.Error(ex.Message);
        return false;
      }
    }

    public static bool EvictUser(object parameters)
    {
      Dictionary<string, object> UIDelegateParameters = (Dictionary<string, object>)parameters;
      DmUserHandle targetUser = (DmUserHandle)UIDelegateParameters[UICmdParametersKey.EvictTarget];
      // Passed synchronously to the current state as EvictUser; a missing key or wrong type throws
      // to the caller.
      Engine.Instance.HandleMessage(StateMessage.EvictUser, targetUser);
      return true;
    }

    /// <summary>
    /// Sends the files under the folder the way SendFiles does, to the SendDirTarget user when one
    /// is given, else to every remote. A missing or empty folder sends nothing and returns false.
    /// </summary>
    public static bool SendDir(object parameters)
    {
      bool result = false;
      // The as-cast gives null for anything that is not a dictionary, and that returns false
      // instead of throwing.
      Dictionary<string, object> UICmdParameters = parameters as Dictionary<string, object>;
      object path, target, asHost;
      if (UICmdParameters == null || !UICmdParameters.TryGetValue(UICmdParametersKey.SendDirPath, out path)
        || !Directory.Exists(path as string))
      {
        return result;
      }
      // Files in every subfolder are included, flattened into one array of paths.
      string[] files = Directory.GetFiles((string)path, "*", SearchOption.AllDirectories);
      if (files.Length == 0)
      {
        return result;
      }
      UICmdParameters.TryGetValue(UICmdParametersKey.SendDirTarget, out target);
      Dictionary<string, object> fileParameters = new Dictionary<string, object>();
      fileParameters[UICmdParametersKey.SendFilePath] = files;
      // The target is stored even when it is absent (null), because SendFiles reads SendFileTarget
      // with the indexer, which throws on a missing key.
      fileParameters[UICmdParametersKey.SendFileTarget] = target;
      if (UICmdParameters.TryGetValue(UICmdParametersKey.SendDirAsHost, out asHost))
      {
        fileParameters[UICmdParametersKey.SendFileAsHost] = asHost;
      }
      result = SendFiles(fileParameters);
      return result;
    }

    public static bool GroupResponse(object parameters)
    {
      return false;
    }

    public static bool HandleLoginRequest(object parameters)
    {
      // The parameters object goes unchanged to the current state as LoginReqGranted, and the
      // result is always true.
      Engine.Instance.HandleMessage(StateMessage.LoginReqGranted, parameters);
      return true;
    }

    public static bool SendChatMsg(object parameters)
    {
      bool result = false;
      try
      {
        if (parameters != null)
        {
          Dictionary<string, object> UIDelegateParameters = (Dictionary<string, object>)parameters;
          // A missing key or a value of another type throws into the catch and gives false.
          string content = (string)UIDelegateParameters[UICmdParametersKey.Content];
          int type = (int)UIDelegateParameters[UICmdParametersKey.Type];
          int subtype = (int)UIDelegateParameters[UICmdParametersKey.Subtype];
          {
            // Any type and subtype are passed straight through.
            NetworkManager.Instance.SendChatMessage(content, type, subtype);
            result = true;
          }
        }
      }
      catch (Exception ex)
      {
        loger.Instance.Error(ex.Message);
      }
      return result;
    }

    /// <summary>
    /// Builds one transfer object per file; if any comes back null, the method returns false before
    /// anything is sent. A null handle goes through SendFilesToRemote and any other through
    /// SendFilesToTarget; unlike SendBatch, no path array is passed on. An empty array returns
    /// false.
    /// </summary>
    private static bool SendNormal(string[] path, DmUserHandle handle)
    {
      bool result = false;
      if (path.Length == 0)
      {
        return result;
      }
      try
      {
        JObject[] fileTransJs = new JObject[path.Length];
        for (int i = 0; i < path.Length; i++)
        {
          string filePath = path[i];
          fileTransJs[i] = DmTransferManager.CreateFileTransferObject(filePath, true);
          if (fileTransJs[i] == null)
          {
            return false;
          }
        }
        if (handle == null)
        {
          NetworkManager.Instance.SendFilesToRemote(fileTransJs, null);
        }
        else
        {
          NetworkManager.Instance.SendFilesToTarget(fileTransJs, handle, null);
        }
        result = true;
        // NotifyDataSetChanged runs only after the send call returned without throwing.
        DmTransferManager.Instance.NotifyDataSetChanged();
      }
      catch (Exception ex)
      {
        loger.Instance.Error(ex.Message);
        // Besides the log entry, the failure is reported through EventApi under "SendFilesFailed".
        EventApi.AddfailedInfoSync(ex.Message, "SendFilesFailed");
      }

      return result;
    }

    /// <summary>
    /// Wraps all paths into a single directory transfer object tagged with cate and, unlike
    /// SendNormal, also passes the path array to the send call; empty input or a null object
    /// returns false without sending.
    /// </summary>
    private static bool SendBatch(string[] path, DmUserHandle handle, string cate)
    {
      bool result = false;
      if (path.Length == 0)
      {
        return false;
      }
      try
      {
        JObject[] fileTransJs = new JObject[1];
        fileTransJs[0] = DmTransferManager.Instance.CreateDirTransferObject(path, cate);
        if (fileTransJs[0] == null)
        {
          return false;
        }
        if (handle == null)
        {
          NetworkManager.Instance.SendFilesToRemote(fileTransJs, path);
        }
        else
        {
          NetworkManager.Instance.SendFilesToTarget(fileTransJs, handle, path);
        }
        result = true;
        DmTransferManager.Instance.NotifyDataSetChanged();
      }
      catch (Exception ex)
      {
        loger.Instance.Error(ex.Message);
        EventApi.AddfailedInfoSync(ex.Message, "SendFilesFailed");
      }
      return result;
    }
    public static bool SendFiles(object parameters)
    {
      // Raised before any check, so it fires even for null or invalid parameters.
      fileSendEventCenter.OnFileSendEvent(new FileSendEventArgs());
      bool result = false;
      if (parameters != null)
      {
        Dictionary<string, object> UICmdParameters = (Dictionary<string, object>)parameters;
        if (UICmdParameters.ContainsKey(UICmdParametersKey.SendFilePath))
        {
          string[] path = (string[])UICmdParameters[UICmdParametersKey.SendFilePath];
          if (UICmdParameters.ContainsKey(UICmdParametersKey.SendFileAsHost))
          {
            bool bAsHost = (bool)UICmdParameters[UICmdParametersKey.SendFileAsHost];
          }
          // SendFileTarget must be present or the indexer throws; a value that is not a
          // DmUserHandle becomes null.
          DmUserHandle handle = UICmdParameters[UICmdParametersKey.SendFileTarget] as DmUserHandle;
          List<string> audios = new List<string>();
          List<string> images = new List<string>();
          List<string> others = new List<string>();
          // For example, 10 files made of 5 images, 2 audio files and 3 others send the images as
          // one "image" batch and the rest file by file; 3 files of any kind go straight to
          // SendNormal.
          if (path.Length > BatchTransferStart)
          {
            foreach (string filePath in path)
            {
              // The name after the last separator picks the category: "C:\music\song.mp3" gives
              // "song.mp3", and a path with no separator is used whole.
              string fileName = filePath.Replace(Path.DirectorySeparatorChar, '/');
              fileName = fileName.Substring(fileName.LastIndexOf('/') + 1);
              string category = DmTransferManager.GetZapyaCategoryByName(fileName);
              if (category == "audio")
              {
                audios.Add(filePath);
              }
              else if (category == "image")
              {
                images.Add(filePath);
              }
              else
              {
                others.Add(filePath);
              }
            }
            // An empty group still calls SendNormal, which returns false; the OR makes the result
            // true if any group was sent.
            if (audios.Count > BatchTransferStart)
            {
              result |= SendBatch(audios.ToArray(), handle, "audio");
            }
            else
            {
              result |= SendNormal(audios.ToArray(), handle);
            }

            if (images.Count > BatchTransferStart)
            {
              result |= SendBatch(images.ToArray(), handle, "image");
            }
            else
            {
              result |= SendNormal(images.ToArray(), handle);
            }
            // Files in neither category are never batched.
            result |= SendNormal(others.ToArray(), handle);
          }
          else
          {
            result |= SendNormal(path, handle);
          }
        }
      }
      return result;
    }
  }
}
