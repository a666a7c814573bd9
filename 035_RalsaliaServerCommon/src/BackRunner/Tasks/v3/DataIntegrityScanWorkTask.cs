/*
 * Runs the recurring data-integrity scan as a background task that cycles through a fixed sequence
 * of states. A static table maps each state to its successor. GetStep turns the current state into
 * a step built by the step factory, and when that step reports success, RunStateMachine advances
 * the state using the table. All task state lives in a DataIntegrityScanEnvironment, which also
 * serializes it, so the task object keeps only references. A fresh task starts from a serialized
 * Starting state produced by CreateTaskString.
 */
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState;
using Ralsalia.Server.Common.BackRunner.Tasks.v3.Environments;
using Ralsalia.Server.Common.BackRunner.TaskSteps;
using Ralsalia.Server.Common.Environments;
using System.Collections.Generic;
using System;
using Ralsalia.Common.Logger;


namespace Ralsalia.Server.Common.BackRunner.Tasks.v3
{
    [SerializableWorkTask(WorkTasks.DataIntegrityScanTask)]
    public class DataIntegrityScanWorkTask : WorkTaskV3Base
    {
        private readonly DataIntegrityScanEnvironment taskEnvironment;
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(DataIntegrityScanWorkTask));

        /// <summary>
        /// Shared by every instance and filled once by the static constructor;
        /// LoadAppropriateStateMachine hands this same table to fsm.
        /// </summary>
        private static readonly IDictionary<TaskState, StateAndProgress> taskFsm;
        static DataIntegrityScanWorkTask()
        {
            taskFsm = new Dictionary<TaskState, StateAndProgress>();
             CreateDefaultPathStateMachine();
        }

        /// <summary>
        /// Starting is only entered as the initial state. After it the cycle runs RescheduleTask,
        /// then mark, find and enqueue for light scans, then find and enqueue for Cvd integrity
        /// tasks, and EnqueueCvdIntegrityTasks leads back to RescheduleTask. Every NextState is
        /// itself a key, so the lookup in RunStateMachine finds an entry for any state reached this
        /// way.
        /// </summary>
        private static void CreateDefaultPathStateMachine()
        {
            taskFsm.Add(TaskState.Starting, new InvisibleState { NextState = TaskState.RescheduleTask });
            taskFsm.Add(TaskState.RescheduleTask, new InvisibleState { NextState = TaskState.MarkCvdsForLightScan });
            taskFsm.Add(TaskState.MarkCvdsForLightScan, new InvisibleState { NextState = TaskState.FindCandidatesForLightIntegrityScan });
            taskFsm.Add(TaskState.FindCandidatesForLightIntegrityScan, new InvisibleState { NextState = TaskState.EnqueueLightIntegrityTasks });
            taskFsm.Add(TaskState.EnqueueLightIntegrityTasks, new InvisibleState { NextState = TaskState.FindCandidatesForCvdIntegrityTasks });
            taskFsm.Add(TaskState.FindCandidatesForCvdIntegrityTasks, new InvisibleState { NextState = TaskState.EnqueueCvdIntegrityTasks });
            taskFsm.Add(TaskState.EnqueueCvdIntegrityTasks, new InvisibleState { NextState = TaskState.RescheduleTask });
        }

        /// <summary>
        /// Builds the initial serialized state for the convenience constructor: Starting state, the
        /// invisible task id and the default execution path.
        /// </summary>
        private static string CreateTaskString()
        {
            var state = new TasksSerializableState.DataIntegritySerializableState
            {
                state = TaskState.Starting,
                taskId = Ralsalia.Common.Constants.TaskIdInvisibleTask,
                executionPath = MoveStateCode.MoveDefaultPath
            };

            return state.Serialize();
        }

        public DataIntegrityScanWorkTask(IServerCommonEnvironment serverCommonEnvironment)
            : this(new TaskEnvironment(null, serverCommonEnvironment), CreateTaskString())
        {
        }

        /// <summary>
        /// PrepareDiskActivityTaskEnvironment runs before the environment exists. Deserialize must
        /// come after the environment is created because the environment holds the deserialized
        /// state; until then TaskId and State cannot be read.
        /// </summary>
        public DataIntegrityScanWorkTask(ITaskEnvironment env, string data)
            : base(env.ServerCommonEnvironment)
        {
            PrepareDiskActivityTaskEnvironment();
            taskEnvironment = new DataIntegrityScanEnvironment(ServerCommonEnvironment, env.WorkQueueScheduler, RunStateMachine);

            Deserialize(data);
        }

        public override string Serialize()
        {
            return taskEnvironment.Serialize();
        }

        private void Deserialize(string data)
        {
            taskEnvironment.Deserialize(data);
        }

        protected override void LoadAppropriateStateMachine()
        {
            fsm = taskFsm;
        }

        /// <summary>
        /// Lets the base class handle the result first, then moves to the successor only on
        /// ExecutionSuccess; any other result leaves State where it was. For example, success in
        /// EnqueueLightIntegrityTasks sets State to FindCandidatesForCvdIntegrityTasks, and success
        /// there sets EnqueueCvdIntegrityTasks.
        /// </summary>
        public override void RunStateMachine(StepExecutionResult result, Exception e)
        {
            base.RunStateMachine(result, e);
            if (result != StepExecutionResult.ExecutionSuccess) 
                return;

            taskEnvironment.State = fsm[State].NextState;
        }

        /// <summary>
        /// Taskid containing information about the executed task. 
        /// </summary>
        public override TaskId TaskId { get { return taskEnvironment.TaskId; } }
        public override TaskState State
        {
            get { return taskEnvironment.State; }
            protected set { taskEnvironment.State = value; }
        }

        /// <summary>
        /// Get Next Step is used to return the next step to be executed.
        /// </summary>
        public override TaskSteps.ITaskStep GetStep()
        {
            // Each of the seven states in the table has a case here; a state outside them throws
            // TaskFatalException.
            switch (State)
            {
                case TaskState.Starting:
                    return stepFactory.CreateEmptyStateStep(taskEnvironment);
                case TaskState.RescheduleTask:
                    return stepFactory.CreateRescheduleTaskStep(taskEnvironment);
                case TaskState.MarkCvdsForLightScan:
                    return stepFactory.CreateMarkNotScannedCvdsTasksStep(taskEnvironment);
                case TaskState.FindCandidatesForLightIntegrityScan:
                    return stepFactory.CreateFindCandidatesForLightIntegrityScanStep(taskEnvironment);
                case TaskState.EnqueueLightIntegrityTasks:
                    return stepFactory.CreateEnqueueCvdLightIntegrityTasksStep(taskEnvironment);
                case TaskState.FindCandidatesForCvdIntegrityTasks:
                    return stepFactory.CreateFindCandidatesForCvdIntegrityTasksStep(taskEnvironment);
                case TaskState.EnqueueCvdIntegrityTasks:
                    return stepFactory.CreateEnqueueCvdIntegrityTasksStep(taskEnvironment);
                default:
                    throw new TaskFatalException(String.Format("State {0} is unsupported", State));
            }
        }

        /// <summary>
        /// This task never reports itself as canceled.
        /// </summary>
        public override bool IsCanceled() { return false; }

        protected override void OnStartRunTask(IQueueStatus queueStatus) { }
        /// <summary>
        /// Only logs the failure; no task state is changed here.
        /// </summary>
        protected override void OnReportFailureRunTask(Exception e)
        {
            logger.Error("Fatal exception when running internal DataIntegrity task.", e);
        }
    }
}
