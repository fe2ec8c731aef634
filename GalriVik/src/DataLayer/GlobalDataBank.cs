/*
 * Holds process-wide sharing state as a lazily created singleton: the way the program was started,
 * the list of file paths collected for sharing, and the expected file count. Other tools add paths
 * to the list under the static m_obj_filenames lock. IsNeedToShare reports whether the start type
 * asks for sharing. ResetSharing tells the adaptor window the operation is over and returns the
 * state to normal. Static helpers show toast messages, either as given text or looked up from a
 * resource key.
 */
using System;
using System.Collections.Generic;
using System.Windows;

using GalriVik.View;
using loggers;

namespace GalriVik.DataLayer
{
  class GlobalDataBank
  {
    #region constructor and instance

    private GlobalDataBank()
    {
      m_startuptype = StartupType.normal;
      lock ( m_obj_filenames )
      {
        m_filenames.Clear();
      }
    }

    /// <summary>
    /// Double-checked locking. The unlocked test skips the lock once the instance exists, and the
    /// second test inside the lock stops two threads that both saw null from each building an
    /// instance.
    /// </summary>
    public static GlobalDataBank Instance
    {
      get
      {
        if ( null == instance )
        {
          lock ( lockHelper )
          {
            if ( null == instance )
            {
              instance = new GlobalDataBank();
            }
          }
        }
        return instance;
      }
    }

    /// <summary>
    /// Replaces the shared instance with a fresh one in normal start type with an empty file list;
    /// references obtained earlier keep pointing at the old object.
    /// </summary>
    public void CreateInstance()
    {
      instance = new GlobalDataBank();
    }
    #endregion constructor

    #region variable

    public static string m_communication_sharing = "CreateQrcode";
    public static string m_raltero_req_filenames = "req_filenames";
    public static string m_raltero_rsp_filenames = "rsp_filenames";
    public static string m_raltero_opt_over = "raltero_opt_over";
    public static string m_windowname_raltero_adaptor = "RalteroAdaptor";
    private static readonly Object lockHelper = new Object();
    private static GlobalDataBank instance = null;
    private StartupType starttype = StartupType.normal;
    /// <summary>
    /// This lock object is static, so every access to m_filenames on any instance must lock this
    /// same object; AddFile in QrShareFilesTool and ResetSharing both do.
    /// </summary>
    public static readonly Object m_obj_filenames = new Object();
    private int filecount = 0;
    public static bool IsHotspotOn = false;
    public List<String> m_filenames = new List<String>();

    public StartupType m_startuptype
    {
      get { return starttype; }
      set { starttype = value; }
    }



    #endregion variable

    /// <summary>
    /// Returns true only for the adaptorcall_createqrcode start type; every other value, including
    /// normal, returns false.
    /// </summary>
    public bool IsNeedToShare()
    {
      if ( m_startuptype == StartupType.adaptorcall_createqrcode )
      {
        loger.Instance.Debug( "need to share" );
        return true;
      }
      loger.Instance.Debug( "no need to share" );
      return false;
    }


    public int m_filecount
    {
      get { return filecount; }
      set { filecount = value; }
    }

    /// <summary>
    /// The message goes out first; if sending throws, the start type and file list are left
    /// unchanged and the error is only logged.
    /// </summary>
    public void ResetSharing()
    {
      try
      {
        ProcessMessageHelper.SendMessage( m_windowname_raltero_adaptor , m_raltero_opt_over );
        GlobalDataBank.Instance.m_startuptype = StartupType.normal;
        lock ( m_obj_filenames )
        {
          m_filenames.Clear();
        }
      }
      catch ( Exception e )
      {
        loger.Instance.Error( string.Format( "Reset Sharing Err : {0}", e.Message ) );
      }
    }


    public static void ShowToastString( string showmsg )
    {
      MessageToast.ShowString( showmsg );
    }

    public static void ShowToastResource( string resmsg )
    {
      // TryFindResource gives null for a missing key, and the as-cast gives null for a non-string
      // resource; in either case no toast appears.
      string msg = Application.Current.TryFindResource( resmsg ) as string;
      if ( null != msg )
      {
        ShowToastString( msg );
      }
    }


  }
}
