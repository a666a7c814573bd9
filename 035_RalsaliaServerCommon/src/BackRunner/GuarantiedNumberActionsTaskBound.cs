using System;
using Ralsalia.Common.Time;

namespace Ralsalia.Server.Common.BackRunner
{
    /// <summary>
    /// A time bound that still lets a least number of actions run, so a run always makes
    /// progress however slow each action is. Every question counts as one action taken.
    /// </summary>
    public class GuarantiedNumberActionsTaskBound : ITaskBound
    {
        private readonly TimeTaskBound timeBound;
        private readonly int leastActions;
        private int actions;

        public GuarantiedNumberActionsTaskBound(ITimeService timeService, TimeSpan duration, int leastActions)
        {
            timeBound = new TimeTaskBound(timeService, duration);
            this.leastActions = leastActions;
        }

        public bool TaskShouldStop()
        {
            actions++;
            return actions >= leastActions && timeBound.TaskShouldStop();
        }
    }
}
