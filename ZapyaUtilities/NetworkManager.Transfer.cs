using System;
using Newtonsoft.Json.Linq;

namespace ZapyaUtilities
{
  public partial class NetworkManager
  {
    private int fileTransferProgress;

    /// <summary>The progress of the transfer running now, 0-100.</summary>
    public int FileTransferProgress
    {
      get { return fileTransferProgress; }
      internal set
      {
        if (fileTransferProgress == value)
          return;
        fileTransferProgress = value;
        OnPropertyChanged("FileTransferProgress");
      }
    }

    /// <summary>Offers files (objects from DmTransferManager) to every remote member.</summary>
    public void SendFilesToRemote(JObject[] files, string[] paths)
    {
      foreach (DmUserHandle user in DmUserHandleManager.Instance.RemoteUserList)
        SendFilesToTarget(files, user, paths);
    }

    /// <summary>
    /// Offers files to one member as an FSP INVITE whose Contents are the file objects, each with
    /// its URL pointing at the address this PC has facing that member, and records an upload per
    /// file. paths, the batch's file list, is already inside a batch object.
    /// </summary>
    public void SendFilesToTarget(JObject[] files, DmUserHandle to, string[] paths)
    {
      if (files == null || to == null || string.IsNullOrEmpty(to.IpAddr))
        return;
      try
      {
        JArray contents = new JArray();
        string imei = to.UserProfile != null ? to.UserProfile.Imei : null;
        foreach (JObject f in files)
        {
          JObject offer = DmTransferManager.ForReceiver(f, to.IpAddr);
          contents.Add(offer);
          DmTransferManager.Instance.AddUploadTask(offer, imei, to.DecodedName);
        }
        if (contents.Count == 0)
          return;
        SendFspMessage(to.IpAddr, DmFspMsg.Invite, contents);
      }
      catch (Exception e)
      {
        loggers.loger.Instance.Error("SendFilesToTarget " + to.IpAddr + ": " + e.Message);
      }
    }
  }
}
