using System;

namespace ZapyaAuth
{
  /// <summary>The outcome of a device's bind (PIN) request, reported to the UI.</summary>
  public enum AuthErrorCode
  {
    /// <summary>A new device asks to bind: the PC user has to type the PIN the device shows.</summary>
    NO_ERROR = 0,
    /// <summary>The device is already bound to this PC.</summary>
    ALREADY_AUTHED = 1,
    /// <summary>The PIN typed on the PC does not match the device's.</summary>
    ERROR_WRONG_PASSWORD = 2,
  }

  public class AuthEventArgs : EventArgs
  {
    public AuthErrorCode code;

    /// <summary>The device's id, passed back to BindFrom/CancelBind.</summary>
    public string id;

    public AuthEventArgs(AuthErrorCode code, string id)
    {
      this.code = code;
      this.id = id;
    }
  }

  public delegate void AuthEventHandleDelegate(object sender, AuthEventArgs arg);
}
