/*
 * Coordinates restarting Windows after finalizing through two worker threads: a normal one that
 * restarts only once the restarter grants the requested kind of restart, and a forced one. A
 * forced restart, once begun, stops the normal worker and makes any normal attempt still running
 * skip its restart until CancelRestart clears the flag. Both workers get the interval read from
 * shutdownRetryIntervalMs.
 */
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Notification;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Service
{
    public class SwanSong : ISwanSong
    {
        private const string ShutdownRetryIntervalKey = "shutdownRetryIntervalMs";

        private readonly object lockObject = new object();

        private IWorkerThread restartThread;

        private IWorkerThread forcedRestartThread;

        private bool forceRestartInProgress;

        private RebootRequestType currentRequestType;

        /// <summary>
        /// Each call aborts the previous worker and creates a new one in restartThread.
        /// </summary>
        public void NormalRestart(RebootRequestType requestType)
        {
            // Stored before the worker starts, since NormalRestartLoopOnce reads it on every
            // attempt.
            currentRequestType = requestType;
            SetStatus();

            lock (lockObject)
            {
                AbortThread(ref restartThread);
                restartThread = T.Self.CreateWorkerThread(NormalRestartLoopOnce, GetRetryInterval());
            }
        }

        public void ForcedRestart()
        {
            SetStatus();

            lock (lockObject)
            {
                // Only the first call after construction or after CancelRestart starts a forced
                // worker; later calls just refresh the status.
                if (forceRestartInProgress)
                {
                    return;
                }

                forceRestartInProgress = true;
                AbortThread(ref restartThread);
            }

            forcedRestartThread = T.Self.CreateWorkerThread(ForcedRestartLoopOnce, GetRetryInterval());
        }

        private int GetRetryInterval()
        {
            return T.Self.GetConfiguration().GetConfigInt(ShutdownRetryIntervalKey);
        }

        public void NormalRestartLoopOnce()
        {
            if (!T.Self.GetWindowsRestarter().AskForRestart(currentRequestType))
            {
                return;
            }

            // Leaves the restart to the forced worker even when the normal request was granted.
            if (forceRestartInProgress)
            {
                return;
            }

            T.Self.GetWindowsRestarter().SafeRestartNow(true);
        }

        public void ForcedRestartLoopOnce()
        {
            if (T.Self.GetWindowsRestarter().AskForForcedRestart())
            {
                T.Self.GetWindowsRestarter().SafeRestartNow(true);
            }
        }

        public void Abort()
        {
            AbortThread(ref restartThread);
            AbortThread(ref forcedRestartThread);
        }

        public void CancelRestart()
        {
            Abort();
            lock (lockObject)
            {
                // Cleared after both workers are aborted so a later ForcedRestart can start again.
                forceRestartInProgress = false;
            }
            T.Self.GetWindowsRestarter().CancelRestart();
        }

        private void AbortThread(ref IWorkerThread thread)
        {
            if (thread == null)
            {
                return;
            }

            thread.Abort(false);
            // Nulling the field makes a repeated abort a no-op.
            thread = null;
        }

        private void SetStatus()
        {
            T.Self.GetMarquee().Update(DesktopState.Finalizing, T.Self.CreateManualProgressToken());
        }
    }
}
