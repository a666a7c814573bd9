using System;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3
{
    /// <summary>
    /// Ends this run of a recurring task and has it run again after the environment's delay.
    /// </summary>
    public class ScheduleNextRunStep : EnvironmentTaskStepBase<IScheduleNextRunStepEnvironment>
    {
        public ScheduleNextRunStep(IScheduleNextRunStepEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            OnExecutionSuccess();
            return new TaskExecutionResult(false, false, TimeSpan.FromMilliseconds(Environment.ExecuteInMs));
        }
    }
}
