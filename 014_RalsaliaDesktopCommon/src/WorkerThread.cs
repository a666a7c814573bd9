/*
 * Runs an action repeatedly on its own thread, pausing interval milliseconds between runs. The
 * constructor starts the thread at once. Each pass runs the action, then waits on an auto-reset
 * event: Wakeup sets the event to cut the pause short, and Abort raises done before setting it, so
 * the loop exits after the current pass.
 */
using System;
using System.ComponentModel;

using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Common
{
    public class WorkerThread : IWorkerThread
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof(WorkerThread));
        private readonly IAutoResetEvent stopEvent;
        private readonly int interval;
        private readonly Action action;
        private IThread thread;
        /// <summary>
        /// Volatile so the loop thread sees the write made by Abort without a lock.
        /// </summary>
        private volatile bool done;

        public WorkerThread(Action action, int interval)
        {
            done = false;
            this.action = action;
            this.interval = interval;

            stopEvent = T.Self.CreateEvent();

            StartThread();
        }

        public void Wakeup()
        {
            logger.DebugFormat("Wakeup {0}", action.Method.Name);
            stopEvent.Set();
        }

        public void ThreadLoop()
        {
            try
            {
                logger.DebugFormat("Starting thread loop for action {0} interval {1}", action.Method.Name, interval);
                do
                {
                    LoopOnce();
                }
                while(ShouldContinueLooping());
                logger.DebugFormat("ThreadLoop completed {0}", action.Method.Name);
            }
            catch(Win32Exception ex)
            {
                // Checks the last Win32 error, not the exception's code; 1115 ends the thread
                // silently, and any other code leads to MalfunctionExit.
                if (T.Self.GetLastWin32Error() == 1115)
                {
                    return;
                }

                T.Self.MalfunctionExit(ex.ToString());
            }
            catch(QuitEventException)
            {
                logger.DebugFormat("QuitEvent for {0}", action.Method.Name);
            }
            catch (Exception ex)
            {
                T.Self.MalfunctionExit(ex.ToString());
            }
        }

        public void Abort(bool graceful)
        {
            logger.DebugFormat("Abort {0} for {1}", graceful, action.Method.Name);
            done = true;
            stopEvent.Set();
            if (graceful)
            {
                // A non-graceful abort returns at once, so the action may still be running.
                thread.Join();
            }
            logger.DebugFormat("Join completed successfully for {0}", action.Method.Name);
        }

        private void StartThread()
        {
            thread = T.Self.CreateThread(ThreadLoop);
            thread.Start();
        }

        private bool ShouldContinueLooping()
        {
            // Timeout and signal are treated alike, and a Wakeup during the action leaves the
            // event set, so the next wait returns immediately.
            stopEvent.WaitOne(interval);
            return !done;
        }

        public bool ShouldQuit()
        {
            return done;
        }

        protected void LoopOnce()
        {
            action.Invoke();
        }
    }
}
