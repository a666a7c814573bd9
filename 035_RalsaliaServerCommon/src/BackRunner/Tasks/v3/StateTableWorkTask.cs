using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.Tasks.v3.Environments;
using Ralsalia.Server.Common.BackRunner.TaskSteps;

namespace Ralsalia.Server.Common.BackRunner.Tasks.v3
{
    /// <summary>
    /// Base of the work tasks that go through one state table, as ImportDriverWorkTask does: a
    /// successful step moves the task to the state its row names next; a step that stops on an
    /// error, or a run that ends in an exception, moves it to its failure state; a cancel moves it
    /// to Canceled. Starting runs no work and the final states end the task. Any other state runs
    /// the step GetStateStep gives, by default the environment's custom action of that state.
    /// </summary>
    public abstract class StateTableWorkTask<TEnvironment> : WorkTaskV3Base where TEnvironment : StateTableTaskEnvironment
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(StateTableWorkTask<TEnvironment>));

        private readonly IDictionary<TaskState, StateAndProgress> table;

        protected readonly TEnvironment taskEnvironment;

        /// <summary>
        /// The environment gets RunStateMachine as its callback, then reads its state from data.
        /// </summary>
        protected StateTableWorkTask(ITaskEnvironment env, string data, IDictionary<TaskState, StateAndProgress> table)
            : base(env.ServerCommonEnvironment)
        {
            this.table = table;
            taskEnvironment = CreateEnvironment(env, RunStateMachine);
            taskEnvironment.Deserialize(data);
        }

        protected abstract TEnvironment CreateEnvironment(ITaskEnvironment env, ExecutionCallback onComplete);

        /// <summary>
        /// Where a failed step or run goes: Failed, unless the task has to undo something first.
        /// </summary>
        protected virtual TaskState FailureState
        {
            get { return TaskState.Failed; }
        }

        public override TaskId TaskId
        {
            get { return taskEnvironment.TaskId; }
        }

        public override TaskState State
        {
            get { return taskEnvironment.State; }
            protected set { taskEnvironment.State = value; }
        }

        public override string Serialize()
        {
            return taskEnvironment.Serialize();
        }

        protected override void LoadAppropriateStateMachine()
        {
            fsm = table;
        }

        public override void RunStateMachine(StepExecutionResult result, Exception e)
        {
            base.RunStateMachine(result, e);
            switch (result)
            {
                case StepExecutionResult.ExecutionSuccess:
                    State = NextState(State);
                    break;
                case StepExecutionResult.ExecutionStopOnError:
                case StepExecutionResult.ExecutionHandleableError:
                    State = FailureState;
                    break;
            }
        }

        /// <summary>
        /// The state that follows a successful step: the table's, unless the task goes over a
        /// list and chooses where to go on.
        /// </summary>
        protected virtual TaskState NextState(TaskState state)
        {
            return fsm[state].NextState;
        }

        public override ITaskStep GetStep()
        {
            switch (State)
            {
                case TaskState.Starting:
                    return stepFactory.CreateEmptyStateStep(taskEnvironment);
                case TaskState.Completed:
                case TaskState.Canceled:
                case TaskState.Failed:
                    return stepFactory.CreateFinalStep(taskEnvironment);
                default:
                    return GetStateStep();
            }
        }

        protected virtual ITaskStep GetStateStep()
        {
            return stepFactory.CreateRunCustomStep(taskEnvironment);
        }

        public override bool IsCanceled()
        {
            return State == TaskState.Canceled;
        }

        /// <summary>
        /// The task goes to Canceled and runs once more, unbounded, so its final step marks the
        /// task canceled.
        /// </summary>
        public override void CancelTask()
        {
            taskBound = new UnboundedTaskBound();
            State = TaskState.Canceled;
            RunTask(new QueueStatus());
            base.CancelTask();
        }

        protected override void OnStartRunTask(IQueueStatus queueStatus)
        {
            taskEnvironment.QueueStatus = queueStatus;
            taskEnvironment.WorkQueueId = WorkQueueId;
            taskEnvironment.TaskBound = TaskBound;
        }

        protected override void OnReportFailureRunTask(Exception e)
        {
            if (e.IsExceptionFatal())
            {
                throw e;
            }
            logger.Error(string.Format("{0} failed in state {1}", GetType().Name, State), e);
            State = FailureState;
        }
    }
}
