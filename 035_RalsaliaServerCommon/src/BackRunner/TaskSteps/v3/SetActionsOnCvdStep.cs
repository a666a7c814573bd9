using Ralsalia.Server.Common.BackRunner.TaskEnvironments;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3
{
    /// <summary>
    /// Clears and sets action flags of the CVD, which its device acts on when it next connects.
    /// </summary>
    public class SetActionsOnCvdStep : EnvironmentTaskStepBase<ISetActionsOnCvdEnvironment>
    {
        public SetActionsOnCvdStep(ISetActionsOnCvdEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            ServerCommonEnvironment.Storage.RunUpdate(s =>
            {
                var cvd = ServerCommonEnvironment.CommonStorageOperations.GetCvd(s, Environment.CvdId);
                if (cvd == null)
                {
                    throw new TaskStepHandleableError(string.Format("Cvd {0} does not exist anymore.", Environment.CvdId));
                }
                if (Environment.ActionToClear.HasValue)
                {
                    ServerCommonEnvironment.CommonStorageOperations.ClearActionFlags(cvd, Environment.ActionToClear.Value);
                }
                if (Environment.ActionToSet.HasValue)
                {
                    ServerCommonEnvironment.CommonStorageOperations.SetActionFlags(cvd, Environment.ActionToSet.Value);
                }
            });
            return Success();
        }
    }
}
