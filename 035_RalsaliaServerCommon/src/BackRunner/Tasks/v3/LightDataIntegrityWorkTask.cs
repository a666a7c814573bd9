/*
 * Runs an internal, invisible light data-integrity scan for one CVD through a fixed chain:
 * Starting, SaveCvdProperties, RunLightIntegrity, CheckConditions, then Completed, with Canceled
 * and Failed as terminal states that loop to themselves. The state is held and serialized by a
 * LightDataIntegrityScanEnvironment. RunStateMachine is that environment's completion callback: it
 * moves on through the static table on success, or goes to Failed on error. GetStep maps each
 * state to a step. The task never reports itself as cancelled.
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
    using Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState;
    using Ralsalia.Server.Common.BackRunner.Tasks.v3.Environments;
    using Ralsalia.Server.Common.Environments;

    [SerializableWorkTask(WorkTasks.LightIntegrityScanTask)]
    public class LightDataIntegrityWorkTask : WorkTaskV3Base
    {
        private static readonly ILogger logger;
        private readonly LightDataIntegrityScanEnvironment taskEnvironment;
        private static readonly IDictionary<TaskState, StateAndProgress> taskFsm;

        static LightDataIntegrityWorkTask()
        {
            logger = LogFactory.GetLogger(typeof(LightDataIntegrityWorkTask));
            taskFsm = new Dictionary<TaskState, StateAndProgress>();
            CreateDefaultPathStateMachine();
        }

        private static void CreateDefaultPathStateMachine()
        {
            // InvisibleState entries carry only the next state, with no progress text or
            // percentage.
            taskFsm.Add(TaskState.Starting, new InvisibleState { NextState = TaskState.SaveCvdProperties });
            taskFsm.Add(TaskState.SaveCvdProperties, new InvisibleState { NextState = TaskState.RunLightIntegrity });
            taskFsm.Add(TaskState.RunLightIntegrity, new InvisibleState { NextState = TaskState.CheckConditions });
            taskFsm.Add(TaskState.CheckConditions, new InvisibleState { NextState = TaskState.Completed });
            taskFsm.Add(TaskState.Completed, new InvisibleState { NextState = TaskState.Completed });
            taskFsm.Add(TaskState.Canceled, new InvisibleState { NextState = TaskState.Canceled });
            taskFsm.Add(TaskState.Failed, new InvisibleState { NextState = TaskState.Failed });
        }

        private static string CreateTaskString(PvdId cvdId)
        {
            // Every such task shares the fixed invisible task id; deltaIsIntegral starts out
            // false.
            var invisibleTaskState = new LightDataIntegritySerializableState
            {
                state = TaskState.Starting,
                taskId = Constants.TaskIdInvisibleTask,
                executionPath = MoveStateCode.MoveDefaultPath,
                cvdId = cvdId,
                deltaIsIntegral = false
            };

            return invisibleTaskState.Serialize();
        }

        public LightDataIntegrityWorkTask(IServerCommonEnvironment serverCommonEnvironment, PvdId cvdId)
            : this(new TaskEnvironment(null, serverCommonEnvironment), CreateTaskString(cvdId)) { }

        public LightDataIntegrityWorkTask(ITaskEnvironment env, string data)
            : base(env.ServerCommonEnvironment)
        {
            PrepareDiskActivityTaskEnvironment();
            // The environment is created before Deserialize, which writes into it; RunStateMachine
            // becomes its completion callback.
            taskEnvironment = new LightDataIntegrityScanEnvironment(ServerCommonEnvironment, RunStateMachine);
            Deserialize(data);
        }

        protected override void LoadAppropriateStateMachine()
        {
            fsm = taskFsm;
        }

        public override void RunStateMachine(StepExecutionResult result, Exception e)
        {
            base.RunStateMachine(result, e);

            // Results other than these two leave the state unchanged, so the current step is
            // chosen again.
            switch (result)
            {
                case StepExecutionResult.ExecutionSuccess:
                {
                    taskEnvironment.State = fsm[this.State].NextState;
                    break;
                }
                case StepExecutionResult.ExecutionStopOnError:
                {
                    taskEnvironment.State = TaskState.Failed;
                    // Unlike success, the error path also logs the exception that stopped the
                    // step.
                    logger.Warn("Task failed, due to exception: ", e);
                    break;
                }
            }
        }

        public override string Serialize()
        {
            return taskEnvironment.Serialize();
        }

        private void Deserialize(string data)
        {
            taskEnvironment.Deserialize(data);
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
                // Queued and Starting both get an empty step.
                case TaskState.Queued:
                case TaskState.Starting:
                    return stepFactory.CreateEmptyStateStep(taskEnvironment);

                // SaveCvdProperties and CheckConditions both use the custom step with the same
                // environment.
                case TaskState.SaveCvdProperties:
                    return stepFactory.CreateRunCustomStep(taskEnvironment);

                case TaskState.RunLightIntegrity:
                    // Only the integrity scan uses the disk scanner step.
                    return stepFactory.CreateDiskScannerStep(taskEnvironment);

                case TaskState.CheckConditions:
                    return stepFactory.CreateRunCustomStep(taskEnvironment);

                case TaskState.Completed:
                case TaskState.Canceled:
                case TaskState.Failed:
                    return stepFactory.CreateFinalStep(taskEnvironment);

                default:
                    throw new TaskFatalException(String.Format("State {0} is unsupported", State));
            }
        }

        public override bool IsCanceled()
        {
            return false; // These tasks are invisible, and should never be canceled.
        }

        protected override void OnStartRunTask(IQueueStatus queueStatus)
        {
            // Stores the queue status on the environment at each run start.
            taskEnvironment.QueueStatus = queueStatus;
        }

        protected override void OnReportFailureRunTask(Exception e)
        {
            // Only logs: the exception is not rethrown here and the state is not changed.
            logger.Error("Fatal exception when running internal light DataIntegrity task.", e);
        }
    }
}
