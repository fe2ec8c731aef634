/*
 * Runs sharing tasks handed in by AddTask on a background worker, one task per run, and the
 * completion handler restarts the worker while tasks remain. A filename-response task adds a path
 * to the GlobalDataBank file list and records the file count. A notify task starts sharing on a
 * thread-pool thread. When remote users are connected, starting asks the user to confirm, then
 * either opens the full-screen QR window or resets sharing through GlobalDataBank. With no remote
 * users the window opens directly. All window work is dispatched to the owner window's thread.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;
using System.Windows;

using loggers;
using ZapyaUtilities;
using GalriVik.DataLayer;

namespace GalriVik.ToolLayer
{
  public class QrShareFilesTool
  {
    #region variable

    object taskLock = new object();
    Queue<ShareTask> taskQueue = new Queue<ShareTask>();
    BackgroundWorker taskWork;
    Window context;


    #endregion variable

    public QrShareFilesTool( Window context )
    {
      this.context = context;
      taskWork = new BackgroundWorker();
      taskWork.WorkerSupportsCancellation = true;
      taskWork.RunWorkerCompleted += new RunWorkerCompletedEventHandler( taskWork_RunWorkerCompleted );
      taskWork.DoWork += new DoWorkEventHandler( taskWork_DoWork );
    }

    void taskWork_DoWork( object sender, DoWorkEventArgs e )
    {
      try
      {
        ShareTask task = null;
        // Only the dequeue is locked, so AddTask can queue new tasks while this one is being
        // processed.
        lock ( taskLock )
        {
          if ( taskQueue.Count > 0 )
          {
            task = taskQueue.Dequeue();
          }
        }
        if ( null != task )
        {
          switch ( task.TaskType )
          {
            case QrShareFileTaskType.RspForFilenames:                //响应文件名
              {
                // Task data carries a two-digit count in its first two characters and the path
                // from index 17. For example, "05" plus fifteen other characters plus "C:\a.txt"
                // gives count 5 and path "C:\a.txt". Shorter data or a non-numeric count throws,
                // and the task is only logged as an error.
                string filepath = task.TaskData.Substring( 17 );
                int icount = Convert.ToInt32( task.TaskData.Substring( 0, 2 ) );
                AddFile( filepath, icount );
              }
              break;
            case QrShareFileTaskType.NotifySharing:    //准备就绪，开始传输
              {
                // Queued to the thread pool so this worker run ends at once and later tasks are
                // not held up by StartSharing.
                ThreadPool.QueueUserWorkItem( ( object o ) =>
                {
                  StartSharing();
                } );
              }
              break;
          }
        }
      }
      catch ( Exception ee )
      {
        loger.Instance.Error( ee.Message );
      }

    }

    void taskWork_RunWorkerCompleted( object sender, RunWorkerCompletedEventArgs e )
    {
      try
      {
        loger.Instance.Debug( "m_taskworker_RunWorkerCompleted" );
        bool isContinue = false;
        lock ( taskLock )
        {
          if ( taskQueue.Count > 0 )
          {
            isContinue = true;
          }
        }
        // Covers tasks queued while this run was in progress, when AddTask found the worker busy
        // and did not start it.
        if ( isContinue )
        {
          taskWork.RunWorkerAsync();
        }
      }
      catch ( Exception ee )
      {
        loger.Instance.Error( ee.Message );
      }
    }

    #region method

    public void AddTask( QrShareFileTaskType type, String data )
    {
      ShareTask task = new ShareTask();
      task.TaskType = type;
      task.TaskData = data;
      lock ( taskLock )
      {
        taskQueue.Enqueue( task );
        // Starting the worker inside the lock pairs the enqueue with the busy check, so a task
        // added while the worker runs is left for the completion handler.
        if ( !taskWork.IsBusy )
        {
          taskWork.RunWorkerAsync();
        }
      }
      loger.Instance.Info( string.Format( "Add Task : {0}", task.TaskData ) );
    }

    class ShareTask
    {
      QrShareFileTaskType type;
      String data;
      public QrShareFileTaskType TaskType
      {
        get { return type; }
        set { type = value; }
      }
      public String TaskData
      {
        get { return data; }
        set { data = value; }
      }
    }


    private void StartSharing()
    {
      try
      {
        // Any connected remote user makes the user choose. Yes opens the full-screen window with
        // SetCloseHotSpot called; no ends sharing through ResetSharing.
        if ( DmUserHandleManager.Instance.RemoteUserList.Count > 0 )
        {
          String msg = Application.Current.TryFindResource( "zpalert_title" ) as string;
          String bodymsg = Application.Current.TryFindResource( "zpalert_body" ) as string;
          String yes = Application.Current.TryFindResource( "zpalert_yes" ) as string;
          String no = Application.Current.TryFindResource( "zpalert_no" ) as string;
          var builder = new GalriVik.View.Components.CommonMessageDialog.Builder( msg, bodymsg, yes, no );
          builder.leftClick = () =>
          {
            ForDialogYes();
          };
          builder.rightClick = () =>
          {
            ForDialogNo();
          };
          // StartSharing runs on a thread-pool thread, so the dialog is shown through the owner
          // window's dispatcher.
          context.Dispatcher.BeginInvoke( ( Action ) (() =>
          {
            builder.Show( context );


          } ), new Object[] { } );
        }
        else
        {
          ShowFullScreen( false );
        }
      }
      catch ( Exception ee )
      {
        loger.Instance.Error( ee.Message );
      }
    }

    private void AddFile( string filepath, int icount )
    {
      try
      {
        lock ( GlobalDataBank.m_obj_filenames )
        {
          foreach ( string s in GlobalDataBank.Instance.m_filenames )
          {
            // Paths are compared exactly and case-sensitively. A duplicate returns at once and
            // leaves the file count as it was; the return also releases the lock.
            if ( s.Equals( filepath ) )
            {
              return;
            }
          }
          GlobalDataBank.Instance.m_filenames.Add( filepath );
          // The count is overwritten with the latest value rather than added to.
          GlobalDataBank.Instance.m_filecount = icount;
        }
        loger.Instance.Info( string.Format( "Add File : {0}", filepath ) );
      }
      catch ( Exception ee )
      {
        loger.Instance.Error( string.Format( "Add File Err : {0}", ee.Message ) );
      }
    }

    public void ForDialogYes()
    {
      ShowFullScreen( true );
    }

    public void ForDialogNo()
    {
      GlobalDataBank.Instance.ResetSharing();
    }

    private void ShowFullScreen( bool isClose )
    {

      context.Dispatcher.BeginInvoke( ( Action ) (() =>
      {
        // If a window titled QRFullScreen is already open, nothing is done, so this method shows
        // at most one full-screen window at a time.
        IntPtr hwnd = ProcessMessageHelper.FindWindow( null, "QRFullScreen" );
        if ( hwnd == IntPtr.Zero )
        {
          var fullscreen = new GalriVik.View.QRFullScreen();
          fullscreen.SetTitle( Application.Current.TryFindResource( "zapyasharing" ) as string );
          fullscreen.IsNeedShowFile( true );
          // True comes from the yes answer in StartSharing's dialog; false comes from the path
          // with no remote users.
          if ( isClose ){ fullscreen.SetCloseHotSpot(); }
          fullscreen.ShowDialog();
        }
      } ), new Object[] { } );
    }
    #endregion method
  }
}
