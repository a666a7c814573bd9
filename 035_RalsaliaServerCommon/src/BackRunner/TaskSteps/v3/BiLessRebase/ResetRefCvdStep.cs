using Ralsalia.Server.Common.BackRunner.TaskEnvironments.BiLessRebase;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3.BiLessRebase
{
    /// <summary>
    /// Puts the reference CVD back as it was before the task used it.
    /// </summary>
    public class ResetRefCvdStep : EnvironmentTaskStepBase<IResetRefCvdEnvironment>
    {
        public ResetRefCvdStep(IResetRefCvdEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            Environment.ResetRefCvd();
            return Success();
        }
    }
}
