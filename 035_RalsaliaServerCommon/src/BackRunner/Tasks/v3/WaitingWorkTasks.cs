using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.Tasks.v3.Environments;
using Ralsalia.Server.Common.BackRunner.TaskSteps;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.BackRunner.Tasks.v3
{
    /// <summary>
    /// Sets the logon message of the settings (none when it is turned off) on every gateway.
    /// It has no task of its own.
    /// </summary>
    [SerializableWorkTask(WorkTasks.SetGatewayLogOnMessage)]
    public class SetGatewayLogOnMessageWorkTask : StateTableWorkTask<WaitingTaskEnvironment>
    {
        private static readonly IDictionary<TaskState, StateAndProgress> taskFsm = new Dictionary<TaskState, StateAndProgress>
        {
            { TaskState.Starting, new InvisibleState { NextState = TaskState.CheckConditions } },
            { TaskState.CheckConditions, new InvisibleState { NextState = TaskState.WaitForConditionSatisfaction } },
            { TaskState.WaitForConditionSatisfaction, new InvisibleState { NextState = TaskState.Completed } },
            { TaskState.Completed, new InvisibleState { NextState = TaskState.Completed } },
            { TaskState.Canceled, new InvisibleState { NextState = TaskState.Canceled } },
            { TaskState.Failed, new InvisibleState { NextState = TaskState.Failed } }
        };

        public SetGatewayLogOnMessageWorkTask(IServerCommonEnvironment serverCommonEnvironment)
            : this(new TaskEnvironment(null, serverCommonEnvironment), WaitingTaskEnvironment.CreateGatewayTaskString())
        {
        }

        public SetGatewayLogOnMessageWorkTask(ITaskEnvironment env, string data)
            : base(env, data, taskFsm)
        {
        }

        protected override WaitingTaskEnvironment CreateEnvironment(ITaskEnvironment env, ExecutionCallback onComplete)
        {
            return new WaitingTaskEnvironment(env.ServerCommonEnvironment, onComplete);
        }

        protected override ITaskStep GetStateStep()
        {
            return State == TaskState.WaitForConditionSatisfaction ? stepFactory.CreateWaitForConditionBecomeTrueStep(taskEnvironment) : base.GetStateStep();
        }
    }

    /// <summary>
    /// Shows the administrator the export of the system's settings by the export tool, reached
    /// at its address and port, until the tool has finished.
    /// </summary>
    [SerializableWorkTask(WorkTasks.ExportSystemSettingsTask)]
    public class ExportSystemSettingsWorkTask : StateTableWorkTask<WaitingTaskEnvironment>
    {
        private static readonly IDictionary<TaskState, StateAndProgress> taskFsm = SettingsToolTable(ManagementStrings.ExportSystemSettings());

        /// <summary>
        /// The table of a task that follows the settings tool: it runs, showing what the tool
        /// does, until the tool is done.
        /// </summary>
        internal static IDictionary<TaskState, StateAndProgress> SettingsToolTable(string progress)
        {
            return new Dictionary<TaskState, StateAndProgress>
            {
                { TaskState.Starting, new StateAndProgress { NextState = TaskState.WaitForConditionSatisfaction, ProgressString = ManagementStrings.Starting(), EndProgress = 0, IsDbVisible = true } },
                { TaskState.WaitForConditionSatisfaction, new StateAndProgress { NextState = TaskState.Completed, ProgressString = progress, EndProgress = 50, IsDbVisible = true } },
                { TaskState.Completed, new StateAndProgress { NextState = TaskState.Completed, ProgressString = ManagementStrings.Done(), EndProgress = 100, IsDbVisible = true } },
                { TaskState.Canceled, new StateAndProgress { NextState = TaskState.Canceled, ProgressString = ManagementStrings.Canceled(), EndProgress = 100, IsDbVisible = true } },
                { TaskState.Failed, new StateAndProgress { NextState = TaskState.Failed, ProgressString = ManagementStrings.Failed(), EndProgress = 100, IsDbVisible = true } }
            };
        }

        public ExportSystemSettingsWorkTask(IServerCommonEnvironment serverCommonEnvironment, TaskId taskId, string toolAddress, int toolPort)
            : this(new TaskEnvironment(null, serverCommonEnvironment), WaitingTaskEnvironment.CreateToolTaskString(taskId, toolAddress, toolPort))
        {
            TaskID = taskId;
        }

        public ExportSystemSettingsWorkTask(ITaskEnvironment env, string data)
            : base(env, data, taskFsm)
        {
        }

        protected override WaitingTaskEnvironment CreateEnvironment(ITaskEnvironment env, ExecutionCallback onComplete)
        {
            return new WaitingTaskEnvironment(env.ServerCommonEnvironment, onComplete);
        }

        protected override ITaskStep GetStateStep()
        {
            return State == TaskState.WaitForConditionSatisfaction ? stepFactory.CreateWaitForConditionBecomeTrueStep(taskEnvironment) : base.GetStateStep();
        }
    }

    /// <summary>
    /// Shows the administrator the import of the system's settings by the export tool, reached
    /// at its address and port, until the tool has finished.
    /// </summary>
    [SerializableWorkTask(WorkTasks.ImportSystemSettingsTask)]
    public class ImportSystemSettingsWorkTask : StateTableWorkTask<WaitingTaskEnvironment>
    {
        private static readonly IDictionary<TaskState, StateAndProgress> taskFsm = ExportSystemSettingsWorkTask.SettingsToolTable(ManagementStrings.ImportSystemSettings());

        public ImportSystemSettingsWorkTask(IServerCommonEnvironment serverCommonEnvironment, TaskId taskId, string toolAddress, int toolPort)
            : this(new TaskEnvironment(null, serverCommonEnvironment), WaitingTaskEnvironment.CreateToolTaskString(taskId, toolAddress, toolPort))
        {
            TaskID = taskId;
        }

        public ImportSystemSettingsWorkTask(ITaskEnvironment env, string data)
            : base(env, data, taskFsm)
        {
        }

        protected override WaitingTaskEnvironment CreateEnvironment(ITaskEnvironment env, ExecutionCallback onComplete)
        {
            return new WaitingTaskEnvironment(env.ServerCommonEnvironment, onComplete);
        }

        protected override ITaskStep GetStateStep()
        {
            return State == TaskState.WaitForConditionSatisfaction ? stepFactory.CreateWaitForConditionBecomeTrueStep(taskEnvironment) : base.GetStateStep();
        }
    }
}
