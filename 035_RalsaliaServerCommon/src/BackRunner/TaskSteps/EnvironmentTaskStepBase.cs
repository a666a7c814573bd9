using Ralsalia.Server.Common.BackRunner.TaskEnvironments;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps
{
    /// <summary>
    /// A step run against its task's environment, which also receives the step's outcome.
    /// </summary>
    public abstract class EnvironmentTaskStepBase<TEnvironment> : CommonEnvironmentTaskStepBase
        where TEnvironment : IStepServerCommonEnvironment
    {
        protected EnvironmentTaskStepBase(TEnvironment environment)
            : base(environment.ServerCommonEnvironment, environment)
        {
            Environment = environment;
        }

        protected TEnvironment Environment { get; private set; }
    }
}
