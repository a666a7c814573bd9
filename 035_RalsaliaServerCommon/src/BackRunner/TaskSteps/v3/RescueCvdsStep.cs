using Ralsalia.Server.Common.BackRunner.TaskEnvironments;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3
{
    /// <summary>
    /// The step of the RescueCvds state, which the step factory finds by that state: a cancelled
    /// task gives back the CVDs it has not removed yet, through the action its environment sets
    /// for the state.
    /// </summary>
    [StepType(TaskState.RescueCvds)]
    public class RescueCvdsStep : RunCustomActionStep
    {
        public RescueCvdsStep(IRunCustomActionStepEnvironment environment) : base(environment)
        {
        }
    }
}
