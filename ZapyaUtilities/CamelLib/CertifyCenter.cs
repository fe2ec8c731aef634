using System;
using System.Collections.Generic;
using loggers;
using ZapyaAuth;

namespace ZapyaUtilities.CamelLib
{
  /// <summary>
  /// Binds devices to this PC by PIN. A device that asks to bind shows a PIN and sends it along;
  /// the PC user types the PIN they see, and BindFrom compares the two. Bound devices are kept in
  /// <see cref="DmBackupData"/>.
  /// </summary>
  public class CertifyCenter
  {
    private class PendingBind
    {
      public string Ip;
      public string Pin;
    }

    private readonly BackupManager manager;
    private readonly Dictionary<string, PendingBind> pending = new Dictionary<string, PendingBind>();
    private AuthEventHandleDelegate serverHandler;

    internal CertifyCenter(BackupManager manager)
    {
      this.manager = manager;
    }

    /// <summary>
    /// The handler that gets the auth events. Without one, the manager's onAuthEventHandler gets them.
    /// </summary>
    public void RegServerEventHandler(AuthEventHandleDelegate handler)
    {
      serverHandler = handler;
    }

    internal void Raise(AuthErrorCode code, string id)
    {
      (serverHandler ?? manager.onAuthEventHandler)?.Invoke(manager, new AuthEventArgs(code, id));
    }

    /// <summary>A device at ip asks to bind and shows pin; the PC user is asked for it.</summary>
    internal void AddPending(string id, string ip, string pin)
    {
      lock (pending)
        pending[id] = new PendingBind { Ip = ip, Pin = pin ?? "" };
    }

    private PendingBind FindPending(string id, bool remove)
    {
      lock (pending)
      {
        PendingBind p;
        if (id == null || !pending.TryGetValue(id, out p))
          return null;
        if (remove)
          pending.Remove(id);
        return p;
      }
    }

    /// <summary>
    /// The PC user typed pin for the device id. The right PIN binds the device and tells it so; a
    /// wrong one tells the device and raises ERROR_WRONG_PASSWORD, and the bind stays open for
    /// another try.
    /// </summary>
    public void BindFrom(string id, string pin)
    {
      PendingBind p = FindPending(id, false);
      if (p == null)
      {
        loger.Instance.Warn("BindFrom: no bind request from " + id);
        return;
      }
      bool right = p.Pin.Length > 0 && string.Equals(p.Pin, (pin ?? "").Trim(), StringComparison.Ordinal);
      if (!right)
      {
        loger.Instance.Info("BindFrom: wrong pin for " + id);
        manager.AnswerAuth(p.Ip, BackupManager.AuthResultWrongPassword);
        Raise(AuthErrorCode.ERROR_WRONG_PASSWORD, id);
        return;
      }
      FindPending(id, true);
      try
      {
        DmBackupData.Instance.AddBound(id);
      }
      catch (Exception ex)
      {
        loger.Instance.Error("BindFrom: cannot keep the binding: " + ex.Message);
        manager.AnswerAuth(p.Ip, BackupManager.AuthResultRefused);
        return;
      }
      loger.Instance.Info("BindFrom: bound " + id);
      manager.AnswerAuth(p.Ip, BackupManager.AuthResultOk);
    }

    /// <summary>The PC user declined (or closed the PIN dialog): the device is told no.</summary>
    public void CancelBind(string id)
    {
      PendingBind p = FindPending(id, true);
      if (p == null)
        return;
      manager.AnswerAuth(p.Ip, BackupManager.AuthResultRefused);
    }
  }
}
