/*
 * Base for periodic tasks whose period is read from config in milliseconds and multiplied by
 * scale. A subclass creates its timer through the Scheduler property, whose wrapper routes every
 * tick through SafeExecuteTimerInitiatedCallback and sets the period and a zero due time. Each
 * tick rereads the period, stops the timer, runs the callback and then resets the timer, so config
 * changes apply from the next run. Start, Stop and Dispose act on the protected timer field, which
 * the subclass must assign first.
 */
using System;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Logger;

namespace Ralsalia.Common.Time
{
    public abstract class SafeRecursiveTask : IRecursiveTask
    {
        private class WrappingScheduler : IScheduler
        {
            private readonly SafeRecursiveTask task;
            private readonly IScheduler scheduler;
            private readonly TimeSpan period;

            public WrappingScheduler(SafeRecursiveTask task, IScheduler scheduler, TimeSpan period)
            {
                this.task = task;
                this.scheduler = scheduler;
                this.period = period;
            }

            public DateTime Now
            {
                get { return scheduler.Now; }
            }

            public DateTime UtcNow
            {
                get { return scheduler.UtcNow; }
            }

            /// <summary>
            /// Each callback is wrapped so it runs through the task's exception handling and
            /// rescheduling; the period used is the one read when this wrapper was created.
            /// </summary>
            public ITimer Schedule(Action<ITimer> callback, object logContext)
            {
                ITimer timer = scheduler.Schedule(
                    timerObj => task.SafeExecuteTimerInitiatedCallback(callback, timerObj),
                    logContext);
                timer.Period = period;
                timer.DueTime = TimeSpan.Zero;
                return timer;
            }
        }

        private readonly String periodConfigName;
        private readonly Int64 defaultPeriodLength;
        /// <summary>
        /// Multiplier for the config value; it is 1 by default, so the config value is in
        /// milliseconds.
        /// </summary>
        private readonly Int64 scale;
        private readonly IScheduler scheduler;
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(SafeRecursiveTask));
        protected ITimer timer;

        protected SafeRecursiveTask(IScheduler scheduler, String periodConfigName, Int64 defaultPeriodLength)
            : this(scheduler, periodConfigName, defaultPeriodLength, 1)
        {
        }

        protected SafeRecursiveTask(IScheduler scheduler, String periodConfigName, Int64 defaultPeriodLength, Int64 scale)
        {
            this.scheduler = scheduler;
            this.periodConfigName = periodConfigName;
            this.defaultPeriodLength = defaultPeriodLength;
            this.scale = scale;
            logger.DebugFormat("Starting {0} thread (period: {1})", GetType().Name, GetTimerPeriod());
        }
        protected IScheduler Scheduler
        {
            get
            {
                // Creates a new wrapper on each access, reading the config period at that moment.
                return new WrappingScheduler(this, scheduler, GetTimerPeriod());
            }
        }

        public virtual void Dispose()
        {
            timer.Dispose();
        }

        public virtual void Start()
        {
            WelcomeMessage();
            timer.Reset();
        }

        protected virtual void WelcomeMessage()
        {
            logger.InfoFormat("{0} thread started.", GetType().Name);
        }

        public virtual void Stop()
        {
            timer.Stop();
            GoodbyeMessage();
        }

        protected virtual void GoodbyeMessage()
        {
            logger.InfoFormat("{0} thread stopped.", GetType().Name);
        }

        private TimeSpan GetTimerPeriod()
        {
            // For example, scale 1 with a config value of 30000 gives a period of 30 seconds.
            return TimeSpan.FromMilliseconds(scale * ConfigEnvironment.GetConfigNumericLong(periodConfigName, defaultPeriodLength));
        }

        /// <summary>
        /// Fallback period used when reading the config fails; subclasses may override it.
        /// </summary>
        protected virtual TimeSpan GetTimerPeriod(ITimer timerObject)
        {
            return timerObject.Period;
        }

        protected void SafeExecuteTimerInitiatedCallback(Action<ITimer> callback, ITimer timerObject)
        {
            // The timer's current period stays in place only if reading the config throws; Reset
            // then reuses it.
            TimeSpan period = GetTimerPeriod(timerObject);
            bool timerMustBeRescheduled = true;
            try
            {
                period = GetTimerPeriod();
                timerObject.Stop();
                if (callback != null) callback.Invoke(timerObject);
            }
            catch (Exception ex)
            {
                // Fatal exceptions propagate and clear the reschedule flag, so the task stops
                // ticking; other exceptions are logged and the task keeps running.
                if (ExceptionUtils.IsExceptionFatal(ex, false)) { timerMustBeRescheduled = false; throw; }
                logger.Warn("Unhandled exception caught initiated in recursive task. Task will continue ...", ex);
            }
            finally
            {
                try
                {
                    if (timerMustBeRescheduled)
                    {
                        // The new period serves as both the due time and the period.
                        timerObject.Reset(period, period);
                    }
                }
                catch (ObjectDisposedException e)
                {
                    // If the task was disposed during the tick, the failed reschedule is logged at
                    // verbose level and ignored.
                    logger.Verbose("Trying to reschedule recursive task, while it is already disposed.", e);
                }
            }
        }
    }
}
