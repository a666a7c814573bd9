using System;

namespace Ralsalia.Common.Time
{
    /// <summary>
    /// The system clock, for code that takes its time from an ITimeService.
    /// </summary>
    public class RealTimeService : ITimeService
    {
        public DateTime Now
        {
            get { return DateTime.Now; }
        }

        public DateTime UtcNow
        {
            get { return DateTime.UtcNow; }
        }
    }
}
