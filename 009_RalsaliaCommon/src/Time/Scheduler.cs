using System;
using System.Threading;

namespace Ralsalia.Common.Time
{
    /// <summary>
    /// Runs timer callbacks on the thread pool, at the real time.
    /// </summary>
    public class Scheduler : IScheduler
    {
        public DateTime Now
        {
            get { return DateTime.Now; }
        }

        public DateTime UtcNow
        {
            get { return DateTime.UtcNow; }
        }

        public ITimer Schedule(Action<ITimer> callback, object logContext)
        {
            return new ThreadingTimer(callback, logContext);
        }

        private sealed class ThreadingTimer : ITimer
        {
            private readonly Timer timer;
            private bool disposed;

            public ThreadingTimer(Action<ITimer> callback, object logContext)
            {
                DueTime = Timeout.InfiniteTimeSpan;
                Period = Timeout.InfiniteTimeSpan;
                timer = new Timer(_ =>
                {
                    object previous = Logger.Logger.GetContext();
                    Logger.Logger.SetContext(logContext);
                    try
                    {
                        callback(this);
                    }
                    finally
                    {
                        Logger.Logger.SetContext(previous);
                    }
                });
            }

            public TimeSpan DueTime { get; set; }

            public TimeSpan Period { get; set; }

            /// <summary>
            /// A disposed timer is stopped already, so stopping it again does nothing.
            /// </summary>
            public void Stop()
            {
                if (!disposed)
                    timer.Change(Timeout.Infinite, Timeout.Infinite);
            }

            public void Reset()
            {
                timer.Change(DueTime, Period);
            }

            public void Reset(TimeSpan dueTime)
            {
                DueTime = dueTime;
                Reset();
            }

            public void Reset(TimeSpan dueTime, TimeSpan period)
            {
                Period = period;
                Reset(dueTime);
            }

            public void Dispose()
            {
                disposed = true;
                timer.Dispose();
            }
        }
    }
}
