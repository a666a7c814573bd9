using System;
using Ralsalia.Common.Time;

namespace Ralsalia.Server.Common.BackRunner
{
    /// <summary>
    /// Stops the task once the given time has passed since the bound was created.
    /// </summary>
    public class TimeTaskBound : ITaskBound
    {
        private readonly ITimeService timeService;
        private readonly DateTime deadline;

        public TimeTaskBound(ITimeService timeService, TimeSpan duration)
        {
            this.timeService = timeService;
            deadline = timeService.UtcNow + duration;
        }

        public bool TaskShouldStop()
        {
            return timeService.UtcNow >= deadline;
        }
    }
}
