/*
 * Holds one recorded value, a start time read from the time service at construction, and an end
 * time that begins at DateTime.MinValue. GetTimeSpan is end minus start, and the event counts as
 * ongoing while that span is negative. This holds until MarkEndEvent sets an end that is not
 * earlier than the start.
 */
using System;
using Ralsalia.Common.Time;

namespace Ralsalia.Common.Stat
{
    public class StatValue
    {
        public long Value { get; set; }
        public DateTime StartTime { get; private set; }
        public DateTime EndtTime { get; set; }
        public StatEvent.Name EventName { get; private set; }
        public ITimeService TimeService { get; private set; }

        public StatValue(long value, StatEvent.Name eventName, ITimeService timeService)
        {
            TimeService = timeService;
            Value = value;
            StartTime = TimeService.UtcNow;
            EndtTime = DateTime.MinValue;
            EventName = eventName;
        }

        public TimeSpan GetTimeSpan()
        {
            return EndtTime - StartTime;
        }
        public bool IsStatEventOngoing()
        {
            return GetTimeSpan().Ticks < 0;
        }
        
        public void MarkEndEvent(DateTime eventEndTime)
        {
            EndtTime = eventEndTime;
        }
    }
}
