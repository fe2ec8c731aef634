/*
 * Runs state work on one shared background thread. Entry on any state stores its cause and
 * argument, puts the state object in a static queue and releases a semaphore. StateThreadProc,
 * once Start has launched it, waits on that semaphore, takes states out in arrival order and calls
 * their Worker_DoWork. Exit only raises the Cancel flag, and Transition hands the move to the
 * context. UI commands go through Execute, which calls the CanExecute, PreExecute and PostExecute
 * hooks that subclasses override. The two hotspot subclasses both lead on to PreStarting.
 */
using System;
using System.Collections.Generic;

using System.Threading;
using ZapyaUtilities;
using TransCmd;

namespace ZapyaEngine
{
    public class State
    {
        public StateID ID { get; set; }
        protected StateTransitionCause Cause { get; set; }
        protected object Var { get; set; }
        public IStateContext Context { get; set; }
        /// <summary>
        /// Entry sets this to false and Exit sets it to true, so work running on the state thread
        /// can poll it to see whether the state has been left.
        /// </summary>
        protected bool Cancel;
        /// <summary>
        /// These four fields are static, so every State instance shares the same queue, semaphore
        /// and worker thread.
        /// </summary>
        static Queue<State> stateQueue = null;
        static Semaphore stateSem = null;
        static Thread stateThread = null;
        /// <summary>
        /// Starts as true so no work loop runs until Start clears it.
        /// </summary>
        static bool threadCancel = true;

        static State()
        {
            stateQueue = new Queue<State>();
            // The semaphore count tracks queued states, so any number of entries may be pending.
            stateSem = new Semaphore(0, int.MaxValue);
            // The thread is only created here; nothing runs until Start, and because it is a
            // single Thread object, Start can succeed only once.
            stateThread = new System.Threading.Thread(StateThreadProc);
            stateThread.Name = "StateTransitionThread";
        }

        public static void Start()
        {
            threadCancel = false;
            stateThread.Start();
        }

        public static void Stop()
        {
            threadCancel = true;
            // The extra release wakes a thread blocked in WaitOne. That thread may still run one
            // queued state before it sees the flag at the top of the loop.
            stateSem.Release();
        }

        private static void StateThreadProc()
        {
            loggers.loger.Instance.Info("StateThreadProc() start");
            while( true)
            {
                if (threadCancel)
                {
                    break;
                }
                State currentState = null;

                // Each release from Entry matches one queued state, so this blocks only while the
                // queue is empty.
                stateSem.WaitOne();
                Monitor.Enter(stateQueue);
                try
                {
                    // The count check is needed because the release from Stop has no queued state
                    // to go with it.
                    if (stateQueue.Count > 0)
                    {
                        currentState = stateQueue.Dequeue();
                    }
                }
                finally
                {
                    Monitor.Exit(stateQueue);
                }

                if (currentState != null)
                {
                    try
                    {
                        // Cause and Var are read when the work runs, not when the state was
                        // queued, so a second Entry on the same instance before then overwrites
                        // both values for the earlier queue entry too.
                        currentState.Worker_DoWork(currentState.Cause, currentState.Var);
                    }
                    catch(Exception e)
                    {
                        loggers.loger.Instance.Error(e.Message);
                        loggers.loger.Instance.Error(e.StackTrace);
                    }
                }
            }
            loggers.loger.Instance.Info("StateThreadProc() end");
        }

        public State(StateID stateId, IStateContext stateContext)
        {
            this.ID = stateId;
            this.Context = stateContext;
        }

        public virtual void HandleMessage(StateMessage message, object var)
        {
        }

        public virtual void HandleNiEvent(DmNiType type, DmNiStatus status, object var)
        {
        }

        /// <summary>
        /// Runs on the caller's thread and returns at once; the state's actual work happens later
        /// on the state thread.
        /// </summary>
        public virtual void Entry(StateTransitionCause cause, object var = null)
        {
            Cause = cause;
            Var = var;
            Cancel = false;
            Monitor.Enter(stateQueue);
            try
            {
                stateQueue.Enqueue(this);
            }
            finally
            {
                Monitor.Exit(stateQueue);
            }
            stateSem.Release();
        }

        public virtual void Exit(StateTransitionCause cause, object var = null)
        {
            Cancel = true;
        }

        public virtual void Transition(StateID to, StateTransitionCause reason, object var = null)
        {
            if (Context != null)
            {
                Context.Transition(to, reason, var);
            }
        }

        protected virtual void Worker_DoWork(StateTransitionCause cause, object var)
        {
        }

        //ui
        public virtual void Execute(UICmd cmd)
        {
            // A command runs only if CanExecute agrees; the base version always agrees and its pre
            // and post hooks do nothing.
            if (CanExecute(cmd))
            {
                PreExecute(cmd);
                cmd.Execute();
                PostExecute(cmd);
            }
        }

        public virtual void PreExecute(UICmd cmd)
        {
        }

        public virtual void PostExecute(UICmd cmd)
        {
        }

        public virtual bool CanExecute(UICmd cmd)
        {
            return true;
        }
    }

    //no hotspot
    class StateHotSpotStoped : State
    {
        public StateHotSpotStoped(IStateContext stateContext)
            : base(StateID.HotSpotStoped, stateContext)
        {
        }

        public StateHotSpotStoped(StateID id, IStateContext stateContext)
            : base(id, stateContext)
        {
        }

        protected override void Worker_DoWork(StateTransitionCause cause, object var)
        {
            // update ui
            Context.Update("HotSpot stopped...");
        }

        public override void PreExecute(UICmd cmd)
        {
            //none
        }

        public override void PostExecute(UICmd cmd)
        {
            // none
        }

        public override void Exit(StateTransitionCause cause, object var = null)
        {
            // skip lan disconnect changed event
            if (cause == StateTransitionCause.LanDisconnected)
            {
                return;
            }

            base.Exit(cause, var);
        }

        public override void Entry(StateTransitionCause cause, object var)
        {
            // Does not call base.Entry, so this state is never queued and its Worker_DoWork is not
            // reached through Entry; entering it sends the context straight on to PreStarting.
            Transition(StateID.PreStarting, StateTransitionCause.LanDisconnected);
        }
    }

    class StateHotSpotStoping : State
    {
        public StateHotSpotStoping(IStateContext stateContext)
            : base(StateID.HotSpotStoping, stateContext)
        {
        }

        public StateHotSpotStoping(StateID id, IStateContext stateContext)
            : base(id, stateContext)
        {
        }

        /// <summary>
        /// Returns 6 if Utilities.IsOpponentRunning reports true, and 5 if the service is stopped
        /// and cannot be started; otherwise it returns the result of StopHotspotSync. A failed
        /// remote notification is logged and ignored, and an exception during the checks is logged
        /// and falls through to the stop call.
        /// </summary>
        protected virtual int StopHotspot()
        {
            try
            {
                TransCmdManager.Instance.SendCmdToRemote(8878, TransCmdType.CMD_TYPE_NOTIFY, "close window");
            }
            catch (Exception e)
            {
                loggers.loger.Instance.Error(e.Message);
            }

            try
            {
                if (Utilities.IsOpponentRunning())
                {
                    return 6;
                }

                if (!Utilities.IsServiceRunning("ZapyaService"))
                {
                    if (!Utilities.StartService("ZapyaService"))
                    {
                        return 5;
                    }
                }
            }
            catch (Exception e)
            {
                loggers.loger.Instance.Error(e.Message);
            }

            return NetworkManager.Instance.StopHotspotSync();
        }

        protected override void Worker_DoWork(StateTransitionCause cause, object var)
        {
            // update ui
            Context.Update("HotSpot stopping...");

            // Whatever code comes back, the listener is closed and the state moves to PreStarting
            // with the cause it was entered with.
            StopHotspot();

            // close mc listener
            DmNiEventManager.Instance.Close();
            
            // disconnect and start hotspot
            Transition(StateID.PreStarting, Cause);
        }

    }
}
