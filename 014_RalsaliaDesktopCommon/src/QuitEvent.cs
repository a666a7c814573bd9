/*
 * Lets long-running work be cancelled by a quit signal. SetQuitEvent raises a flag, which
 * CheckQuitEvent polls, and an event, which the waiting helpers block on next to their own event
 * and turn into a QuitEventException. RunTillQuit and RunTillQuitWithPoll run the action on a new
 * thread, keep any exception it throws, and wait for its done event, the quit event or a timeout.
 */
using System;
using System.Threading;
using Ralsalia.Common.Logger;

namespace Ralsalia.Desktop.Common
{
    public  class QuitEventException : Exception
    {
         public QuitEventException()
        {
        }
    }

    public class QuitEvent : IQuitEvent
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof(QuitEvent));
        private IAutoResetEvent quitEvent = T.Self.CreateEvent();
        /// <summary>
        /// Volatile because worker threads read it in CheckQuitEvent; nothing in this class clears
        /// it once it is set.
        /// </summary>
        private volatile bool quitEventFlag = false;
        /// <summary>
        /// -1 means no thread is exempt, and only one thread can be exempt at a time.
        /// </summary>
        private int threadIdToIgnore = -1;

        /// <summary>
        /// Leaves quitEventFlag unchanged.
        /// </summary>
        public void InitializeForTest()
        {
            quitEvent = T.Self.CreateEvent();
        }

        /// <summary>
        /// The exempt thread returns here even after a quit.
        /// </summary>
        public void CheckQuitEvent()
        {
            if (T.Self.GetManagedThreadId() == threadIdToIgnore)
            {
                return;
            }
            if (quitEventFlag)
            {
                logger.TraceFormat("Throwing QuitEvent");
                throw new QuitEventException();
            }
        }

        public void SetQuitEvent()
        {
            logger.Info("SetQuitEvent");
            quitEventFlag = true;
            quitEvent.Set();
        }

        public bool IsQuitEventSet()
        {
            return quitEventFlag;
        }

        public void IgnoreQuitEventForThread( int threadId )
        {
            logger.InfoFormat("IgnoreQuitEventForThread: ThreadId={0}", threadId);
            threadIdToIgnore = threadId;
        }

        public void ResetIgnoreQuitEvent()
        {
            logger.Info("ResetIgnoreQuitEvent");
            threadIdToIgnore = -1;
        }

        /// <summary>
        /// Returns true if the timeout expires first, false if the worker finishes first, and
        /// throws QuitEventException on quit. A worker that times out keeps running.
        /// </summary>
        public bool RunTillQuit(Action action, TimeSpan timeout, out Exception innerException)
        {
            logger.TraceFormat("RunTillQuit {0} with Timeout {1}", action.Method.Name, timeout);
            var threadEvent = T.Self.CreateEvent();
            Exception innerExceptionObj = null;
            var thread = T.Self.CreateThread(() => RunTillQuitThread(action, threadEvent, out innerExceptionObj));
            thread.Start();
            var waitResult = WaitTillQuit(threadEvent, timeout);
            innerException = innerExceptionObj;
            return waitResult;
        }

        /// <summary>
        /// Rethrows a worker's captured exception on the caller's thread.
        /// </summary>
        public bool UnsafeRunTillQuit(Action action, TimeSpan timeout)
        {
            Exception e = null;
            var result = T.Self.RunTillQuit(action, timeout, out e);
            if(e != null)
            {
                throw e;
            }
            return result;
        }

        public  void RunTillQuitThread(Action action, IAutoResetEvent doneEvent, out Exception innerException)
        {
           innerException = null;
            try
            {
                T.Self.Call(action);
                logger.TraceFormat("RunTillQuitThread finished {0}, setting done event",action.Method.Name);
            }
            catch (Exception e)
            {
                logger.InfoFormat("RunTillQuitThread call failed, message: {0}", e.Message);
                logger.TraceFormat("RunTillQuitThread call failed, message: {0}", e);
                innerException = e;
            }
            // Set after the try/catch so that the waiter also wakes on failure, instead of waiting
            // out the timeout.
            doneEvent.Set();
        }

        /// <summary>
        /// Returns normally after the timeout and throws if the quit event is signalled first.
        /// </summary>
        public void WaitOnQuitEvent(TimeSpan timeout)
        {
            var result = quitEvent.WaitOne(timeout);
            if (result)
            {
                throw new QuitEventException();
            }
        }

        public bool WaitTillQuit(IAutoResetEvent waitEvent, TimeSpan timeout)
        {
            logger.TraceFormat("WaitTillQuit {0}",timeout);
            // The quit event must stay at index 1, because the check below relies on that
            // position.
            var waitObjects = new[] { waitEvent.AsWaitHandle(), quitEvent.AsWaitHandle() };
            var result = T.Self.WaitAny(waitObjects, timeout);
            if(result == 1)
            {
                throw new QuitEventException();
            }
            // True only on timeout; a signalled waitEvent gives 0, so the result is false.
            return result == WaitHandle.WaitTimeout;
        }


        public bool RunTillQuitWithPoll(Action action, TimeSpan timeout, out Exception innerException, Action pollAction, TimeSpan pollInterval)
        {
            logger.TraceFormat("RunTillQuitWithPoll {0} with Timeout {1} PollTimeout {2}", action.Method.Name, timeout, pollInterval);
            var threadEvent = T.Self.CreateEvent();
            Exception innerExceptionObj = null;
            var thread = T.Self.CreateThread(() => RunTillQuitThread(action, threadEvent, out innerExceptionObj));
            thread.Start();
            var returnCode = PollThread(timeout, pollAction, pollInterval, threadEvent);

            innerException = innerExceptionObj;
            return returnCode;
        }

        /// <summary>
        /// Returns false as soon as the worker finishes. Otherwise it runs pollAction on this
        /// thread after each pollInterval slice, and returns true once the elapsed time passes the
        /// timeout in milliseconds; for example, 10 s is 100,000,000 ticks / 10,000 = 10000 ms.
        /// </summary>
        private bool PollThread(TimeSpan timeout, Action pollAction, TimeSpan pollInterval, IAutoResetEvent threadEvent)
        {
            var startTime = T.Self.GetTickCount();
		
            var hasTimeout = false;
            bool waitTillQuitReturnValue;
            int currentTime;
            do
            {
                waitTillQuitReturnValue = WaitTillQuit(threadEvent, pollInterval);
                if (waitTillQuitReturnValue)
                {
                    pollAction();
                    currentTime = T.Self.GetTickCount();
                }
                else
                {
                    return hasTimeout;
                }
            }
            while((currentTime - startTime) <= timeout.Ticks / TimeSpan.TicksPerMillisecond);
            hasTimeout = true;
            
            return hasTimeout;
        }
    }
}
