using Ralsalia.Common.Logger;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3
{
    /// <summary>
    /// Runs the action the task gives for its state, logging the state's messages around it.
    /// </summary>
    public class RunCustomActionStep : EnvironmentTaskStepBase<IRunCustomActionStepEnvironment>
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(RunCustomActionStep));

        public RunCustomActionStep(IRunCustomActionStepEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            if (Environment.OnStartingStepMessage != null)
            {
                logger.Info(Environment.OnStartingStepMessage);
            }
            TaskExecutionResult result = Environment.CustomAction();
            OnExecutionSuccess();
            if (Environment.OnSuccessMessage != null)
            {
                logger.Info(Environment.OnSuccessMessage);
            }
            return result;
        }
    }
}
