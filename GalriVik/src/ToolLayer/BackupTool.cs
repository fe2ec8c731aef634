/*
 * Connects backup-engine events to the UI of a given window. A successful certification event
 * opens a PIN entry dialog, and a delete-command notice shows a disk warning toast. A
 * delete-transfer notice cancels the transfer and shows a warning dialog, one at a time. The
 * events may arrive off the UI thread, so each dialog is built inside a dispatcher call on the
 * owning window.
 */
using System;
using System.Windows;
using System.Windows.Threading;

using GalriVik.View;
using GalriVik.DataLayer;
using ZapyaUtilities;
using loggers;

namespace GalriVik.ToolLayer
{
  internal class BackupTool
  {

    #region variable

    private Window context;
    InputPinView ipv = null;
    MessageDialog backupWarnDialog = null;

    #endregion variable

    #region method

    public BackupTool( Window w )
    {
      this.context = w;
      // The handler must be stored in the field before the next line, because
      // RegServerEventHandler receives whatever delegate the field holds at that moment.
      ZapyaUtilities.CamelLib.BackupManager.Instance.onAuthEventHandler += new ZapyaAuth.AuthEventHandleDelegate( onCertEvent );
      ZapyaUtilities.CamelLib.BackupManager.Instance.certifyCenter.RegServerEventHandler( ZapyaUtilities.CamelLib.BackupManager.Instance.onAuthEventHandler );


      BackupNotifyToUI.Instance.OnDeleteCmdExecute += new BackupNotifyToUI.DeleteCmdExute( showtoast );
      BackupNotifyToUI.Instance.OnDeleteTransfer += new BackupNotifyToUI.DeleteTransfer( CancelBackupTransfer );
    }

    public void Init()
    {
      ZapyaUtilities.CamelLib.DmBackupData.Instance.CreateBackupHistoryTable();
    }

    private void onCertEvent( object sender, ZapyaAuth.AuthEventArgs arg )
    {
      loger.Instance.Debug( string.Format( "onCertEvent, {0}", arg.code ) );
      // Only NO_ERROR opens a dialog; ALREADY_AUTHED, ERROR_WRONG_PASSWORD and any other code do
      // nothing here.
      if ( arg.code == ZapyaAuth.AuthErrorCode.NO_ERROR )
      {
        context.Dispatcher.BeginInvoke( ( Action ) ( () =>
      {
        // Closing the previous PIN dialog first keeps at most one of them open when certification
        // events repeat.
        if ( null != ipv )
        {
          ipv.Close();
          ipv = null;
        }
        ipv = new InputPinView();
        ipv.InitUI();
        ipv.args = arg;
        ipv.Owner = context;
        ipv.ShowDialog();

      } ), new Object[] { } );
        // 上来就需要输入密码

      }
      else if ( arg.code == ZapyaAuth.AuthErrorCode.ALREADY_AUTHED )
      {
      }
      else if ( arg.code == ZapyaAuth.AuthErrorCode.ERROR_WRONG_PASSWORD)
      {
      }
    }

    private void showtoast()
    {
      GlobalDataBank.ShowToastResource( "DSTDISKWARN" );
    }
    private void CancelBackupTransfer( DmTransferHistory transfer )
    {
      DmTransferManager.TotalTransferNum--;
      ZapyaEngine.UICmdTransfer cmd = new ZapyaEngine.UICmdTransfer( transfer, ZapyaEngine.UICmdTransfer.CMD_DELETE );
      ZapyaEngine.Engine.Instance.Execute( cmd );
      context.Dispatcher.BeginInvoke( ( Action ) ( () =>
      {
        // The null check, together with the close callback that resets the field, keeps one
        // warning on screen; while it is open, further cancellations still delete their transfers
        // but add no dialog.
        if ( null == backupWarnDialog )
        {
          backupWarnDialog = new MessageDialog(Application.Current.TryFindResource("backup_warn_invalid_path") as string
          ,Application.Current.TryFindResource("backup_warn_invalid_tips") as string
          , () => {

            backupWarnDialog = null;

          });
          backupWarnDialog.Owner = context;
          backupWarnDialog.ShowDialog();
        }
      } ), new Object[] { } );
    }


    #endregion method


  }
}
