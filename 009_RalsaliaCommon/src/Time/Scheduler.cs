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

            public void Stop()
            {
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
                timer.Dispose();
            }
        }
    }
}
