using Ralsalia.Common.Logger;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3.GenericSteps
{
    /// <summary>
    /// Waits, yielding, until the task's condition holds, logging the environment's messages.
    /// </summary>
    public class WaitForConditionBecomeTrueStep : EnvironmentTaskStepBase<IWaitForConditionBecomeTrueEnvironment>
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(WaitForConditionBecomeTrueStep));

        public WaitForConditionBecomeTrueStep(IWaitForConditionBecomeTrueEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            Log(Environment.OnStartingStepMessage);
            if (Environment.Condition())
            {
                Log(Environment.OnConditionSatisfiedMessage);
                return Success();
            }
            Log(Environment.OnConditionNotSatisfiedMessage);
            return Yield();
        }

        private static void Log(string message)
        {
            if (message != null)
            {
                logger.Debug(message);
            }
        }
    }
}
