using System;
using Ralsalia.Common.Time;

namespace Ralsalia.Net.Tests
{
    /// <summary>
    /// A scheduler whose clock only moves when a test moves it; its timer fires on Fire().
    /// </summary>
    internal sealed class ManualScheduler : IScheduler
    {
        public ManualScheduler()
        {
            UtcNow = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        }

        public DateTime UtcNow { get; set; }

        public DateTime Now
        {
            get { return UtcNow.ToLocalTime(); }
        }

        public ManualTimer LastTimer { get; private set; }

        public ITimer Schedule(Action<ITimer> callback, object logContext)
        {
            LastTimer = new ManualTimer(callback);
            return LastTimer;
        }

        internal sealed class ManualTimer : ITimer
        {
            private readonly Action<ITimer> callback;

            public ManualTimer(Action<ITimer> callback)
            {
                this.callback = callback;
            }

            public TimeSpan DueTime { get; set; }

            public TimeSpan Period { get; set; }

            public bool Armed { get; private set; }

            public void Fire()
            {
                callback(this);
            }

            public void Stop()
            {
                Armed = false;
            }

            public void Reset()
            {
                Armed = true;
            }

            public void Reset(TimeSpan dueTime)
            {
                DueTime = dueTime;
                Armed = true;
            }

            public void Reset(TimeSpan dueTime, TimeSpan period)
            {
                DueTime = dueTime;
                Period = period;
                Armed = true;
            }

            public void Dispose()
            {
                Armed = false;
            }
        }
    }
}
