using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps
{
    /// <summary>
    /// Base of the steps: the server environment and the task's step events.
    /// </summary>
    public abstract class CommonEnvironmentTaskStepBase : ITaskStep
    {
        private readonly ITaskStepEventHandler eventHandler;

        protected CommonEnvironmentTaskStepBase(IServerCommonEnvironment serverCommonEnvironment, ITaskStepEventHandler eventHandler)
        {
            ServerCommonEnvironment = serverCommonEnvironment;
            this.eventHandler = eventHandler;
        }

        protected IServerCommonEnvironment ServerCommonEnvironment { get; private set; }

        public abstract TaskExecutionResult Execute();

        protected void OnExecutionSuccess()
        {
            eventHandler.OnExecutionSuccess();
        }

        protected void OnExecutionFailure(OnExecutionFailureAction action)
        {
            eventHandler.OnExecutionFailure(action);
        }

        protected void OnExecutionYield()
        {
            eventHandler.OnExecutionYield();
        }

        /// <summary>
        /// The step's work is done: the task moves to its next state and goes on.
        /// </summary>
        protected TaskExecutionResult Success()
        {
            OnExecutionSuccess();
            return ServerCommonEnvironment.InProgress;
        }

        /// <summary>
        /// The step's work is not done yet: the task keeps its state and runs again later.
        /// </summary>
        protected TaskExecutionResult Yield()
        {
            OnExecutionYield();
            return ServerCommonEnvironment.InProgressOnYield;
        }
    }
}
