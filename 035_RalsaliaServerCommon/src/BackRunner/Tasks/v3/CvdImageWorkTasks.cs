using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState;
using Ralsalia.Server.Common.BackRunner.Tasks.v3.Environments;
using Ralsalia.Server.Common.BackRunner.TaskSteps;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.BackRunner.Tasks.v3
{
    /// <summary>
    /// Base of the tasks on one CVD and a layer: their saved values, their environment, and the
    /// step of each state they share.
    /// </summary>
    public abstract class CvdImageWorkTask : StateTableWorkTask<CvdImageEnvironment>
    {
        protected CvdImageWorkTask(ITaskEnvironment env, string data, IDictionary<TaskState, StateAndProgress> table)
            : base(env, data, table)
        {
            PrepareDiskActivityTaskEnvironment();
        }

        protected static string CreateTaskString(TaskId taskId, IDictionary<string, string> values)
        {
            return KeyedSerializableState.Create(taskId, TaskState.Starting, values);
        }

        protected static StateAndProgress Shown(TaskState next, string progress, int end)
        {
            return new StateAndProgress { NextState = next, ProgressString = progress, EndProgress = end, IsDbVisible = true };
        }

        protected static IDictionary<TaskState, StateAndProgress> Table(params KeyValuePair<TaskState, StateAndProgress>[] states)
        {
            var table = new Dictionary<TaskState, StateAndProgress>
            {
                { TaskState.Completed, Shown(TaskState.Completed, ManagementStrings.Done(), 100) },
                { TaskState.Canceled, Shown(TaskState.Canceled, ManagementStrings.Canceled(), 100) },
                { TaskState.Failed, Shown(TaskState.Failed, ManagementStrings.Failed(), 100) }
            };
            foreach (var state in states)
            {
                table.Add(state.Key, state.Value);
            }
            return table;
        }

        protected static KeyValuePair<TaskState, StateAndProgress> Row(TaskState state, TaskState next, string progress, int end)
        {
            return new KeyValuePair<TaskState, StateAndProgress>(state, Shown(next, progress, end));
        }

        protected override CvdImageEnvironment CreateEnvironment(ITaskEnvironment env, ExecutionCallback onComplete)
        {
            return new CvdImageEnvironment(env.ServerCommonEnvironment, onComplete);
        }

        protected override ITaskStep GetStateStep()
        {
            switch (State)
            {
                case TaskState.PrepareForCvdUpload:
                    return stepFactory.CreatePrepareCvdForUploadStep(taskEnvironment);
                case TaskState.WaitForCvdUpload:
                    return stepFactory.CreateWaitForCvdToUploadStep(taskEnvironment);
                case TaskState.CaptureLayer:
                case TaskState.CopyFilesToTarget:
                    return stepFactory.CreateDiskScannerStep(taskEnvironment);
                case TaskState.SetActionsOnCvd:
                    return stepFactory.CreateSetActionsOnCvdStep(taskEnvironment);
                case TaskState.WaitForLayerRecording:
                    return stepFactory.CreateWaitForLayerRecordingCompletionStep(taskEnvironment);
                case TaskState.SuspendDevices:
                    return stepFactory.CreateSuspendContainersStep(taskEnvironment);
                case TaskState.DisconnectDevice:
                    return stepFactory.CreateStatelessDeviceOperationsStep(taskEnvironment);
                case TaskState.WaitForDevicesDisconnected:
                    return stepFactory.CreateWaitForContainersDisconnectedStep(taskEnvironment);
                case TaskState.AssignDevice:
                    return stepFactory.CreateAssignDeviceStep(taskEnvironment);
                case TaskState.RestoreDevicesState:
                case TaskState.FailureCleanupRestoreContainersMode:
                    return stepFactory.CreateRestoreContainersModeStep(taskEnvironment);
                case TaskState.WaitForConditionSatisfaction:
                    return stepFactory.CreateWaitForConditionBecomeTrueStep(taskEnvironment);
                default:
                    return base.GetStateStep();
            }
        }
    }

    /// <summary>
    /// Captures a layer (its record made, hidden, by the caller) from a reference CVD: the CVD's
    /// device uploads, and the CVD's files are copied into the layer on the CVD's volume.
    /// </summary>
    [SerializableWorkTask(WorkTasks.CaptureBiTask)]
    public class CaptureBiWorkTask : CvdImageWorkTask
    {
        private static readonly IDictionary<TaskState, StateAndProgress> taskFsm = Table(
            Row(TaskState.Starting, TaskState.PrepareForCvdUpload, ManagementStrings.Starting(), 0),
            Row(TaskState.PrepareForCvdUpload, TaskState.WaitForCvdUpload, ManagementStrings.WaitForDeviceUpload(), 5),
            Row(TaskState.WaitForCvdUpload, TaskState.CaptureLayer, ManagementStrings.WaitForDeviceUpload(), 40),
            Row(TaskState.CaptureLayer, TaskState.UpdateDbObjects, ManagementStrings.CapturingLayer(), 90),
            Row(TaskState.UpdateDbObjects, TaskState.Completed, ManagementStrings.CapturingLayer(), 95));

        public CaptureBiWorkTask(IServerCommonEnvironment serverCommonEnvironment, TaskId taskId, ImageIdentifier layer, PvdId cvdId)
            : this(new TaskEnvironment(null, serverCommonEnvironment), CreateTaskString(taskId, new Dictionary<string, string>
            {
                { CvdImageEnvironment.KeyCvdId, cvdId.ToString() }, { CvdImageEnvironment.KeyLayer, layer.ToString() }
            }))
        {
            TaskID = taskId;
        }

        public CaptureBiWorkTask(ITaskEnvironment env, string data)
            : base(env, data, taskFsm)
        {
        }
    }

    /// <summary>
    /// Records an app layer on a reference CVD's device, then captures the layer the recording
    /// produced as CaptureBiWorkTask does.
    /// </summary>
    [SerializableWorkTask(WorkTasks.CaptureAppLayerTask)]
    public class CaptureAppLayerWorkTask : CvdImageWorkTask
    {
        private static readonly IDictionary<TaskState, StateAndProgress> taskFsm = Table(
            Row(TaskState.Starting, TaskState.SetActionsOnCvd, ManagementStrings.Starting(), 0),
            Row(TaskState.SetActionsOnCvd, TaskState.WaitForLayerRecording, ManagementStrings.AppLayerRecordingPrescan(), 5),
            Row(TaskState.WaitForLayerRecording, TaskState.PrepareForCvdUpload, ManagementStrings.AppLayerRecording(), 40),
            Row(TaskState.PrepareForCvdUpload, TaskState.WaitForCvdUpload, ManagementStrings.GettingUpdatedDeviceInformation(), 45),
            Row(TaskState.WaitForCvdUpload, TaskState.CaptureLayer, ManagementStrings.GettingUpdatedDeviceInformation(), 60),
            Row(TaskState.CaptureLayer, TaskState.UpdateDbObjects, ManagementStrings.CapturingLayer(), 90),
            Row(TaskState.UpdateDbObjects, TaskState.Completed, ManagementStrings.CapturingLayer(), 95));

        public CaptureAppLayerWorkTask(IServerCommonEnvironment serverCommonEnvironment, TaskId taskId, PvdId cvdId)
            : this(new TaskEnvironment(null, serverCommonEnvironment), CreateTaskString(taskId, new Dictionary<string, string>
            {
                { CvdImageEnvironment.KeyCvdId, cvdId.ToString() }
            }))
        {
            TaskID = taskId;
        }

        public CaptureAppLayerWorkTask(ITaskEnvironment env, string data)
            : base(env, data, taskFsm)
        {
        }
    }

    /// <summary>
    /// Lays a layer down in a new reference CVD: the CVD's device is suspended, the layer's files
    /// are copied into the CVD and committed, and the device is resumed.
    /// </summary>
    [SerializableWorkTask(WorkTasks.CreateCvdFromBiTask)]
    public class CreateCvdFromBiWorkTask : CvdImageWorkTask
    {
        private static readonly IDictionary<TaskState, StateAndProgress> taskFsm = Table(
            Row(TaskState.Starting, TaskState.SuspendDevices, ManagementStrings.CreateReferenceCVDFromLayer(), 0),
            Row(TaskState.SuspendDevices, TaskState.WaitForDevicesDisconnected, ManagementStrings.DisconnectDevices(), 5),
            Row(TaskState.WaitForDevicesDisconnected, TaskState.CopyFilesToTarget, ManagementStrings.WaitForDevicesDisconnection(), 10),
            Row(TaskState.CopyFilesToTarget, TaskState.SaveCvdProperties, ManagementStrings.CopyingFilesFromLayerToCVD(), 80),
            Row(TaskState.SaveCvdProperties, TaskState.RestoreDevicesState, ManagementStrings.SettingProperties(), 90),
            Row(TaskState.RestoreDevicesState, TaskState.Completed, ManagementStrings.ResumingDeviceOperations(), 95),
            Row(TaskState.FailureCleanupRestoreContainersMode, TaskState.Failed, ManagementStrings.ResumingDeviceOperations(), 95));

        public CreateCvdFromBiWorkTask(IServerCommonEnvironment serverCommonEnvironment, TaskId taskId, ImageIdentifier layer, PvdId cvdId)
            : this(new TaskEnvironment(null, serverCommonEnvironment), CreateTaskString(taskId, new Dictionary<string, string>
            {
                { CvdImageEnvironment.KeyCvdId, cvdId.ToString() }, { CvdImageEnvironment.KeyLayer, layer.ToString() }
            }))
        {
            TaskID = taskId;
        }

        public CreateCvdFromBiWorkTask(ITaskEnvironment env, string data)
            : base(env, data, taskFsm)
        {
        }

        /// <summary>
        /// The device suspended at the start is resumed before the task fails.
        /// </summary>
        protected override TaskState FailureState
        {
            get { return State == TaskState.FailureCleanupRestoreContainersMode || State == TaskState.Failed ? TaskState.Failed : TaskState.FailureCleanupRestoreContainersMode; }
        }
    }

    /// <summary>
    /// Assigns a pending device to an existing CVD in place of the CVD's own device, which is
    /// disconnected and removed; the CVD is set to get its layers and the device is woken to
    /// restore it.
    /// </summary>
    [SerializableWorkTask(WorkTasks.AssignDeviceTask)]
    public class AssignDeviceWorkTask : CvdImageWorkTask
    {
        private static readonly IDictionary<TaskState, StateAndProgress> taskFsm = Table(
            Row(TaskState.Starting, TaskState.DisconnectDevice, ManagementStrings.Starting(), 0),
            Row(TaskState.DisconnectDevice, TaskState.WaitForDevicesDisconnected, ManagementStrings.DisconnectDevices(), 10),
            Row(TaskState.WaitForDevicesDisconnected, TaskState.AssignDevice, ManagementStrings.WaitForDevicesDisconnection(), 40),
            Row(TaskState.AssignDevice, TaskState.Completed, ManagementStrings.AssignDevice(), 90));

        public AssignDeviceWorkTask(IServerCommonEnvironment serverCommonEnvironment, TaskId taskId, PvdId cvdId, ContainerId deviceId, ImageIdentifier layer,
            IList<ImageIdentifier> added, IList<ImageIdentifier> removed, DomainInfo domainInfo, bool userOnly)
            : this(new TaskEnvironment(null, serverCommonEnvironment), CreateTaskString(taskId, new Dictionary<string, string>
            {
                { CvdImageEnvironment.KeyCvdId, cvdId.ToString() },
                { CvdImageEnvironment.KeyContainerId, deviceId.ToString() },
                { CvdImageEnvironment.KeyLayer, layer == null ? null : layer.ToString() },
                { CvdImageEnvironment.KeyAdded, SimpleSerializer.ToString(added) },
                { CvdImageEnvironment.KeyRemoved, SimpleSerializer.ToString(removed) },
                { CvdImageEnvironment.KeyDomain, domainInfo == null ? null : XmlUtils.XmlSerializeObjectToString(domainInfo) },
                { CvdImageEnvironment.KeyUserOnly, userOnly.ToString() }
            }))
        {
            TaskID = taskId;
        }

        public AssignDeviceWorkTask(ITaskEnvironment env, string data)
            : base(env, data, taskFsm)
        {
        }
    }

    /// <summary>
    /// Tries a draft of layer rules on a CVD (set by the caller to get its layers under the
    /// draft): once the CVD's layers are downloaded, the CVD goes back to its own policy.
    /// </summary>
    [SerializableWorkTask(WorkTasks.TestBiRulesTask)]
    public class TestBiRulesWorkTask : CvdImageWorkTask
    {
        private static readonly IDictionary<TaskState, StateAndProgress> taskFsm = Table(
            Row(TaskState.Starting, TaskState.WaitForConditionSatisfaction, ManagementStrings.TestRulesDraft(), 0),
            Row(TaskState.WaitForConditionSatisfaction, TaskState.CleanDestination, ManagementStrings.WaitForLayerDownload(), 80),
            Row(TaskState.CleanDestination, TaskState.Completed, ManagementStrings.Cleaning(), 95));

        public TestBiRulesWorkTask(IServerCommonEnvironment serverCommonEnvironment, TaskId taskId, PvdId cvdId, PolicyIdentifier originalPolicy)
            : this(new TaskEnvironment(null, serverCommonEnvironment), CreateTaskString(taskId, new Dictionary<string, string>
            {
                { CvdImageEnvironment.KeyCvdId, cvdId.ToString() }, { CvdImageEnvironment.KeyPolicy, originalPolicy.ToString() }
            }))
        {
            TaskID = taskId;
        }

        public TestBiRulesWorkTask(ITaskEnvironment env, string data)
            : base(env, data, taskFsm)
        {
        }
    }
}
