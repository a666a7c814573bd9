using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments;
using Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState;
using Ralsalia.Server.Common.BackRunner.TaskSteps;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Stores;

namespace Ralsalia.Server.Common.BackRunner.Tasks.v3.Environments
{
    /// <summary>
    /// Environment of archiving a CVD: its devices are disconnected, then the CVD keeps its data
    /// but no longer has a device. The archive date and the last user are recorded on it.
    /// </summary>
    public class ArchiveCvdEnvironment : StateTableTaskEnvironment, IStatelessDeviceOperationsEnvironment
    {
        private ArchiveCvdSerializableState taskState;

        public ArchiveCvdEnvironment(IServerCommonEnvironment serverCommonEnvironment, ExecutionCallback onComplete)
            : base(serverCommonEnvironment, onComplete)
        {
        }

        protected override TaskSerializableState SavedState
        {
            get { return taskState; }
        }

        public override void Deserialize(string data)
        {
            taskState = ArchiveCvdSerializableState.Deserialize(data);
        }

        public PvdId CvdId
        {
            get { return taskState.cvdId; }
        }

        public IDeviceOperations DeviceOperations
        {
            get { return ServerCommonEnvironment.GetDeviceOperations(); }
        }

        /// <summary>
        /// The devices are disconnected and kept waiting for the server until the CVD is archived.
        /// </summary>
        public StatelessDeviceOperation ActionType
        {
            get { return StatelessDeviceOperation.DisconnectAndMarkPendingAction; }
        }

        protected override TaskExecutionResult RunCustomAction(TaskState state)
        {
            if (state != TaskState.RemoveDevice)
            {
                return base.RunCustomAction(state);
            }
            var operations = ServerCommonEnvironment.CommonStorageOperations;
            ServerCommonEnvironment.Storage.RunUpdate(s =>
            {
                Pvd cvd = operations.GetCvdWithContainer(s, CvdId, false);
                if (cvd == null)
                {
                    throw new TaskStepHandleableError(string.Format("Cvd {0} does not exist anymore.", CvdId));
                }
                operations.StoreArchiveInfo(cvd);
                operations.RemoveDevices(s, CvdId);
            });
            return ServerCommonEnvironment.InProgress;
        }
    }
}
