/*
 * Forwards commands one at a time through TransCmdManager while a particular named process is
 * running. AddMsg queues a command and starts the background worker if it is idle. Each DoWork run
 * sends at most one queued command, and the completion handler restarts the worker while commands
 * remain. If the process is not running when either handler checks, every queued command is
 * dropped. The queue is guarded by taskLock, which is static and so shared by all instances.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Collections.Generic;
using System.Windows;

using ZapyaUtilities;

using TransCmd;
using loggers;

namespace GalriVik.ToolLayer
{
  /// 处理ICS进程命令的转发
  public class IcsTool
  {

    #region variable

    Queue<IcsMsg> msgQueue = null;
    BackgroundWorker worker = null;

    #endregion variable

    public IcsTool()
    {
      msgQueue = new Queue<IcsMsg>();
      worker = new BackgroundWorker();
      worker.WorkerSupportsCancellation = true;
      worker.DoWork += new DoWorkEventHandler( worker_DoWork );
      worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler( worker_RunWorkerCompleted );
    }

    #region method

    public void AddMsg( TransCmd.TransCmdType type, string data )
    {
      IcsMsg msg = new IcsMsg();
      msg.Type = type;
      msg.Data = data;
      try
      {
        lock ( taskLock )
        {
          msgQueue.Enqueue( msg );
        }
        // IsBusy is read outside the lock; if RunWorkerAsync still finds the worker busy it
        // throws, the error is logged, and the command stays queued for the completion handler to
        // pick up.
        if ( !worker.IsBusy )
        {
          worker.RunWorkerAsync();
        }
      }
      catch ( Exception e )
      {
        loger.Instance.Error( e.Message );
      }
    }

    public bool IsIcsOn
    {
      get
      {
        // Looks for any process with exactly this name; one or more matches count as running.
        Process[] procs = Process.GetProcessesByName( "ZapyaInternetSharing" );
        if ( procs.Length > 0 ) { return true; }
        return false;
      }
    }




    void worker_RunWorkerCompleted( object sender, RunWorkerCompletedEventArgs e )
    {
      try
      {
        loger.Instance.Debug( "ICS Work Completed" );
        if ( IsIcsOn )
        {
          bool goAhead = false;
          lock ( taskLock )
          {
            // Restarting only while the process runs and the queue is non-empty chains the sends,
            // one command per worker run.
            if ( msgQueue.Count > 0 ) { goAhead = true; }
          }
          if ( goAhead )
          {
            worker.RunWorkerAsync();
          }
        }
        else
        {
          lock ( taskLock )
          {
            msgQueue.Clear();
          }
        }
      }
      catch ( Exception ex )
      {
        loger.Instance.Error( ex.Message );
      }
    }

    void worker_DoWork( object sender, DoWorkEventArgs e )
    {
      try
      {
        loger.Instance.Debug( "New ICS Work" );
        if ( !IsIcsOn )
        {
          lock ( taskLock ) { msgQueue.Clear(); }
        }
        else
        {
          IcsMsg msg = null;
          lock ( taskLock )
          {
            if ( msgQueue.Count > 0 )
            {
              msg = msgQueue.Dequeue();
            }
          }
          if ( null != msg )
          {
            // If this throws, the error is logged and the dequeued command is lost; it is not put
            // back in the queue.
            TransCmdManager.Instance.SendCmdToRemote( 8878, msg.Type , msg.Data );
          }
        }
      }
      catch ( Exception ex )
      {
        loger.Instance.Error( ex.Message );
      }
      loger.Instance.Debug( "ICS Work Done" );
    }

    #endregion method

    private class IcsMsg
    {
      private TransCmdType type;
      private string data;
      public TransCmdType Type
      {
        get { return type; }
        set { type = value; }
      }
      public string Data
      {
        get { return data; }
        set { data = value; }
      }
    }
    private static readonly object taskLock = new object();
  }
}
