/*
 * Runs a driver-import task as a table-driven state machine: Starting or Start leads to
 * WaitForConditionSatisfaction, then EnumerateEntries, then CopyFilesToTarget, then Completed;
 * Resume also leads to Completed, and Completed, Canceled and Failed loop to themselves. All state
 * lives in an ImportDriversEnvironment. State reads and writes through it, and Serialize returns
 * its serialized form. GetStep picks a step for the current state. The step reports back through
 * RunStateMachine, which the environment holds as its completion callback, and RunStateMachine
 * moves the state on from the static table. Cancel and abort lift the time bound, force a terminal
 * state and run the task once more so the final step executes.
 */
namespace Ralsalia.Server.Common.BackRunner.Tasks.v3
{
    using System;
    using System.Collections.Generic;
    using Ralsalia.Common;
    using Ralsalia.Common.ConfigEnvironments;
    using Ralsalia.Common.Exceptions;
    using Ralsalia.Common.Logger;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Common.Signatures;
    using Ralsalia.Common.Time;
    using Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState;
    using Ralsalia.Server.Common.BackRunner.Tasks.v3.Environments;
    using Ralsalia.Server.Common.Environments;

    [SerializableWorkTask(WorkTasks.ImportDriversTask)]
    public class ImportDriverWorkTask : WorkTaskV3Base
    {
        /// <summary>
        /// Minimum action count passed to GuarantiedNumberActionsTaskBound together with the time
        /// interval.
        /// </summary>
        private const int LeastActionsToTake = 1;

        private static readonly ILogger logger;
        private readonly ImportDriversEnvironment taskEnvironment;

        private bool isCancelled;

        static ImportDriverWorkTask()
        {
            logger = LogFactory.GetLogger(typeof(ImportDriverWorkTask));
            taskFsm = new Dictionary<TaskState, StateAndProgress>();
            CreateDefaultPathStateMachine();
        }

        /// <summary>
        /// Builds the initial serialized state: Starting on the default path, stamped with the
        /// current UTC time, a null logical id, no imported INFs and an empty bad-path list.
        /// </summary>
        public static string CreateTaskString(TaskId taskId, string sourceRoot, FolderId folderId, bool keepFolderStructure)
        {
            var newTask = new ImportDriversSerializedState
                      {
                          executionPath = MoveStateCode.MoveDefaultPath,
                          state = TaskState.Starting,
                          taskId = taskId,
                          folderId = folderId,
                          keepFolderStructure = keepFolderStructure,
                          sourceRoot = sourceRoot,
                          importTimeStamp = DateTime.UtcNow,
                          lastCopied = null,
                          logicalId = Signature.NullSignature,
                          numOfImportedInfs = 0,
                          badInfPaths = new List<string>()
                      };

            return newTask.Serialize();
        }
        /// <summary>
        /// Shared by all instances; EndProgress rises 0, 5, 10, 99, 100, and the import states
        /// start at 10, where enumeration ends.
        /// </summary>
        private static readonly IDictionary<TaskState, StateAndProgress> taskFsm;

        private static void CreateDefaultPathStateMachine()
        {
            taskFsm.Add(TaskState.Starting, new StateAndProgress { NextState = TaskState.WaitForConditionSatisfaction, ProgressString = ManagementStrings.Starting(), EndProgress = 0, IsDbVisible = true });
            taskFsm.Add(TaskState.Start, new StateAndProgress { NextState = TaskState.WaitForConditionSatisfaction, ProgressString = ManagementStrings.Starting(), EndProgress = 0, IsDbVisible = true });
            taskFsm.Add(TaskState.WaitForConditionSatisfaction, new StateAndProgress { NextState = TaskState.EnumerateEntries, ProgressString = ManagementStrings.PreviousTasksInProgress(), EndProgress = 5, IsDbVisible = true });
            taskFsm.Add(TaskState.EnumerateEntries, new StateAndProgress { NextState = TaskState.CopyFilesToTarget, ProgressString = ManagementStrings.SearchingDrivers(), EndProgress = 10, IsDbVisible = true });
            // Resume and CopyFilesToTarget have identical entries, so a resumed import goes
            // straight to Completed.
            taskFsm.Add(TaskState.Resume, new StateAndProgress { NextState = TaskState.Completed, ProgressString = ManagementStrings.ImportingDrivers(), StartProgress = 10, EndProgress = 99, IsDbVisible = true });
            taskFsm.Add(TaskState.CopyFilesToTarget, new StateAndProgress { NextState = TaskState.Completed, ProgressString = ManagementStrings.ImportingDrivers(), StartProgress = 10, EndProgress = 99, IsDbVisible = true });
            taskFsm.Add(TaskState.Completed, new StateAndProgress { NextState = TaskState.Completed, ProgressString = ManagementStrings.Done(), EndProgress = 100, IsDbVisible = true });
            taskFsm.Add(TaskState.Canceled, new StateAndProgress { NextState = TaskState.Canceled, ProgressString = ManagementStrings.Canceled(), EndProgress = 100, IsDbVisible = true });
            taskFsm.Add(TaskState.Failed, new StateAndProgress { NextState = TaskState.Failed, ProgressString = ManagementStrings.Failed(), EndProgress = 100, IsDbVisible = true });
        }

        /// <summary>
        /// Serializes a fresh state, delegates to the data constructor, then also records the id in
        /// the base TaskID.
        /// </summary>
        public ImportDriverWorkTask(IServerCommonEnvironment serverCommonEnvironment, TaskId taskId, string sourceRoot, FolderId folderId, bool keepFolderStructure)
            : this(new TaskEnvironment(null, serverCommonEnvironment), CreateTaskString(taskId, sourceRoot, folderId, keepFolderStructure))
        {
            TaskID = taskId;
        }

        public ImportDriverWorkTask(ITaskEnvironment env, string data)
            : base(env.ServerCommonEnvironment)
        {
            // The environment must exist before Deserialize, which writes into it; RunStateMachine
            // becomes its completion callback.
            taskEnvironment = new Environments.ImportDriversEnvironment(ServerCommonEnvironment, RunStateMachine);

            Deserialize(data);

            // Interval in milliseconds from configuration, with a default of 20000 (20 seconds per
            // bounded run).
            int executionInterval = ConfigEnvironment.GetConfigNumericInt("moveElementExecutionInterval", 20000);
            taskBound = new GuarantiedNumberActionsTaskBound(new RealTimeService(), TimeSpan.FromMilliseconds(executionInterval), LeastActionsToTake);
            // Gives the environment the same bound, so the scanners it builds are limited by it.
            taskEnvironment.TaskBound = TaskBound;
            CreateAndSetCustomProgressFormater();
        }

        private void CreateAndSetCustomProgressFormater()
        {
            // Uses the environment's formatter, so the progress the base reports comes from the
            // persisted INF counters.
            this.progressFormater = taskEnvironment.ProgressFormater;
        }

        private void Deserialize(string data)
        {
            taskEnvironment.Deserialize(data);
        }

        public override string Serialize()
        {
            return taskEnvironment.Serialize();
        }

        protected override void LoadAppropriateStateMachine()
        {
            fsm = taskFsm;
        }

        public override void RunStateMachine(StepExecutionResult result, Exception e)
        {
            base.RunStateMachine(result, e);

            // While cancelled, the state follows the table whatever the result; after CancelTask
            // sets Canceled, the next state of Canceled is Canceled, so the task stays there.
            if (IsCanceled())
            {
                taskEnvironment.State = fsm[this.State].NextState;
                return;
            }

            // Results other than these two leave the state unchanged here, so the same step is
            // chosen again.
            switch (result)
            {
                case StepExecutionResult.ExecutionSuccess:
                    taskEnvironment.State = fsm[this.State].NextState;
                    break;
                case StepExecutionResult.ExecutionStopOnError:
                    taskEnvironment.State = TaskState.Failed;
                    break;
            }
        }

        public override void CancelTask()
        {
            // Set before the abort so the RunStateMachine calls triggered by RunTask already see
            // the cancellation.
            isCancelled = true;
            AbortTaskExecution(TaskState.Canceled);
            base.CancelTask();
        }

        public void AbortTask()
        {
            // Takes the failure path without setting isCancelled, so results are still handled by
            // the switch in RunStateMachine.
            AbortTaskExecution(TaskState.Failed);
        }

        private void AbortTaskExecution(TaskState failureReason)
        {
            // Replaces the bound, forces the terminal state and runs the task once more with a new
            // QueueStatus so the final step is reached.
            taskEnvironment.TaskBound = new UnboundedTaskBound();
            this.State = failureReason;
            RunTask(new QueueStatus());
        }

        public override TaskId TaskId
        {
            get
            {
                return taskEnvironment.TaskId;
            }
        }

        public override TaskState State
        {
            get
            {
                return taskEnvironment.State;
            }

            protected set
            {
                taskEnvironment.State = value;
            }
        }

        public override TaskSteps.ITaskStep GetStep()
        {
            switch (State)
            {
                case TaskState.Start:
                case TaskState.Starting:
                    return stepFactory.CreateEmptyStateStep(taskEnvironment);

                case TaskState.WaitForConditionSatisfaction:
                    return stepFactory.CreateWaitForConditionBecomeTrueStep(taskEnvironment);

                case TaskState.EnumerateEntries:
                // All three scanning states share the disk scanner step; the environment's Scanner
                // decides between the INF counter and the importer.
                case TaskState.Resume:
                case TaskState.CopyFilesToTarget:
                    return stepFactory.CreateDiskScannerStep(taskEnvironment);

                case TaskState.Completed:
                case TaskState.Canceled:
                case TaskState.Failed:
                    return stepFactory.CreateFinalStep(taskEnvironment);

                default:
                    // Any state not listed here ends up in this branch.
                    throw new TaskFatalException(String.Format("State {0} is unsupported", State));
            }
        }

        public override bool IsCanceled()
        {
            return isCancelled;
        }

        protected override void OnStartRunTask(IQueueStatus queueStatus)
        {
            taskEnvironment.QueueStatus = queueStatus;
            // Refreshed at every run start, so the Condition query and any scanner built
            // afterwards use the current queue id.
            taskEnvironment.serializedId = WorkQueueId;
        }

        protected override void OnReportFailureRunTask(Exception e)
        {
            // Fatal exceptions are rethrown; any other exception is logged and the task is aborted
            // into Failed.
            if (ExceptionUtils.IsExceptionFatal(e))
            {
                throw e;
            }

            logger.Error("Fatal exception when running ImportDrivers task.", e);
            AbortTask();
        }
    }
}
