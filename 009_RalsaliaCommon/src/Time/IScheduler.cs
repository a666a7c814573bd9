/*
 * Declares time services. ITimeService reads local and UTC now. IScheduler adds Schedule, whose
 * callback receives the returned ITimer. ITimer has a settable due time and period, plus Stop and
 * Reset.
 */
using System;

namespace Ralsalia.Common.Time
{
    public interface ITimeService
    {
        DateTime Now { get; }
        DateTime UtcNow { get; }
    }

    public interface IScheduler : ITimeService
    {
        ITimer Schedule(Action<ITimer> callback, object logContext);
    }

    public interface ITimer : IDisposable
    {
        TimeSpan DueTime { get; set; }
        TimeSpan Period { get; set; }
        void Stop();
        void Reset();
        void Reset(TimeSpan dueTime);
        void Reset(TimeSpan dueTime, TimeSpan period);
    }

    public enum MonthNames
    {
        /// <summary>
        /// Months count from 0, so January is 0 and December is 11, unlike DateTime.Month, which
        /// runs from 1 to 12.
        /// </summary>
        January = 0,
        February = 1,
        March = 2,
        April = 3,
        May = 4,
        June = 5,
        July = 6,
        August = 7,
        September = 8,
        October = 9,
        November = 10,
        December = 11
    }

    [Flags]
    public enum DaysOfWeek
    {
        /// <summary>
        /// Each day is one bit, with Monday the lowest. Mon | Fri is 0x11, and All = 0x7F is all
        /// seven bits together.
        /// </summary>
        Mon = 0x01,
        Tue = 0x02,
        Wed = 0x04,
        Thu = 0x08,
        Fri = 0x10,
        Sat = 0x20,
        Sun = 0x40,
        All = 0x7F
    }
}
