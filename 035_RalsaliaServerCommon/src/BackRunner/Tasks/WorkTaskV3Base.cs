using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.TaskStepFactory;
using Ralsalia.Server.Common.BackRunner.TaskSteps;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.BackRunner.Tasks
{
    /// <summary>
    /// Base of the state machine work tasks. A task keeps its state in its environment; GetStep
    /// gives the step for the current state, the step reports how it ended through the
    /// environment, and RunStateMachine moves the task along its state table (fsm). RunTask
    /// repeats this until a step finishes the task, gives way, or the task bound or the queue
    /// says to stop.
    /// </summary>
    public abstract class WorkTaskV3Base : WorkTaskLongDuration, ITask
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(WorkTaskV3Base));

        /// <summary>
        /// The state table of the task's current execution path.
        /// </summary>
        protected IDictionary<TaskState, StateAndProgress> fsm;

        protected ITaskStepFactory stepFactory;

        protected ITaskProgressFormater progressFormater;

        protected ITaskBound taskBound;

        protected WorkTaskV3Base(IServerCommonEnvironment serverCommonEnvironment)
        {
            ServerCommonEnvironment = serverCommonEnvironment;
            stepFactory = serverCommonEnvironment.GetTaskStepFactory();
            taskBound = new UnboundedTaskBound();
        }

        public IServerCommonEnvironment ServerCommonEnvironment { get; private set; }

        public ITaskBound TaskBound
        {
            get { return taskBound; }
        }

        public abstract TaskId TaskId { get; }

        public abstract TaskState State { get; protected set; }

        public abstract ITaskStep GetStep();

        public abstract bool IsCanceled();

        /// <summary>
        /// Sets fsm to the table of the current execution path.
        /// </summary>
        protected abstract void LoadAppropriateStateMachine();

        protected abstract void OnStartRunTask(IQueueStatus queueStatus);

        /// <summary>
        /// A run ended in an unexpected exception; the task typically takes its failure path.
        /// </summary>
        protected abstract void OnReportFailureRunTask(Exception e);

        /// <summary>
        /// Tasks that work on disks run in time slices, so one long task does not hold a queue
        /// thread: the slice length is the "workTaskTimeSliceMs" setting (one minute by default).
        /// </summary>
        protected void PrepareDiskActivityTaskEnvironment()
        {
            int sliceMs = ConfigEnvironment.GetConfigNumericInt("workTaskTimeSliceMs", 60000);
            taskBound = new TimeTaskBound(ServerCommonEnvironment.TimeService, TimeSpan.FromMilliseconds(sliceMs));
        }

        /// <summary>
        /// The callback through which the steps report how they ended. Subclasses move the state
        /// after this base call, which keeps fsm on the current path.
        /// </summary>
        public virtual void RunStateMachine(StepExecutionResult result, Exception e)
        {
            if (e != null)
            {
                logger.Warn(string.Format("Task {0} state {1} ended with {2}", GetType().Name, State, result), e);
            }
            LoadAppropriateStateMachine();
        }

        public override TaskExecutionResult RunTask(IQueueStatus queueStatus)
        {
            try
            {
                OnStartRunTask(queueStatus);
                LoadAppropriateStateMachine();
                while (true)
                {
                    TaskExecutionResult result;
                    try
                    {
                        result = GetStep().Execute();
                    }
                    catch (TaskStepHandleableError e)
                    {
                        RunStateMachine(StepExecutionResult.ExecutionHandleableError, e);
                        result = ServerCommonEnvironment.InProgress;
                    }

                    UpdateTaskProgress();
                    UpdateTaskStatus();
                    if (result.Finished || !result.ContinueExecution || queueStatus.TasksShouldStop || taskBound.TaskShouldStop())
                    {
                        return result;
                    }
                }
            }
            catch (TaskStoppedException)
            {
                LogYield();
                return ServerCommonEnvironment.InProgressOnYield;
            }
            catch (Exception e)
            {
                LogError(e);
                OnReportFailureRunTask(e);
                return ServerCommonEnvironment.InProgressOnException;
            }
        }

        public override void CancelTask()
        {
            UpdateTaskStatus();
            base.CancelTask();
        }

        /// <summary>
        /// Shows the progress text and value of the current state on the task, for states the
        /// table marks visible.
        /// </summary>
        public void UpdateTaskProgress()
        {
            StateAndProgress stateAndProgress;
            if (TaskId == null || fsm == null || !fsm.TryGetValue(State, out stateAndProgress) || !stateAndProgress.IsDbVisible)
            {
                return;
            }

            string progressString = stateAndProgress.ProgressString;
            int progress = stateAndProgress.EndProgress;
            if (progressFormater != null)
            {
                progressString = progressFormater.FormatProgressString(progressString);
                progress = stateAndProgress.StartProgress.HasValue
                    ? progressFormater.FormatProgressCounter(stateAndProgress.StartProgress.Value, stateAndProgress.EndProgress)
                    : progressFormater.FormatProgressCounter(progress);
            }

            ServerCommonEnvironment.Storage.RunUpdate(session =>
                ServerCommonEnvironment.CommonStorageOperations.UpdateTaskStatus(session, TaskId, TaskStatusCode.Running, progressString, progress));
        }

        /// <summary>
        /// Once the task is in a final state (Completed, Canceled or Failed), marks the task done,
        /// canceled or failed and sets its end time.
        /// </summary>
        public void UpdateTaskStatus()
        {
            TaskStatusCode statusCode;
            switch (State)
            {
                case TaskState.Completed:
                case TaskState.Complete:
                    statusCode = TaskStatusCode.Done;
                    break;
                case TaskState.Canceled:
                    statusCode = TaskStatusCode.Canceled;
                    break;
                case TaskState.Failed:
                    statusCode = TaskStatusCode.Failed;
                    break;
                default:
                    return;
            }
            if (TaskId == null)
            {
                return;
            }

            StateAndProgress stateAndProgress = null;
            if (fsm != null)
            {
                fsm.TryGetValue(State, out stateAndProgress);
            }
            string status = stateAndProgress == null ? null : stateAndProgress.ProgressString;
            ServerCommonEnvironment.Storage.RunUpdate(session =>
            {
                ServerCommonEnvironment.CommonStorageOperations.UpdateTaskStatus(session, TaskId, statusCode, status, 100);
                ServerCommonEnvironment.CommonStorageOperations.UpdateTaskEndTime(session, TaskId);
            });
        }
    }
}
