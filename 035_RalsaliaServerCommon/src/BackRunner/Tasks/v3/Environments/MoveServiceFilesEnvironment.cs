using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.Scanners;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments;
using Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.MessageQueue;

namespace Ralsalia.Server.Common.BackRunner.Tasks.v3.Environments
{
    /// <summary>
    /// Environment of moving the service files (reports, drivers, user migration files) to
    /// another volume: the service files volume is noted, the target's old copy removed, the
    /// "ServiceFiles" folder copied over, the setting that names the service files volume changed
    /// (and the servers told to reload it), and the source's copy removed.
    /// </summary>
    public class MoveServiceFilesEnvironment : StateTableTaskEnvironment, IScannerEnvironment
    {
        private const string ServiceFilesFolder = "ServiceFiles";
        private VolumeSerializableState taskState;

        public MoveServiceFilesEnvironment(IServerCommonEnvironment serverCommonEnvironment, ExecutionCallback onComplete)
            : base(serverCommonEnvironment, onComplete)
        {
        }

        protected override TaskSerializableState SavedState
        {
            get { return taskState; }
        }

        public override void Deserialize(string data)
        {
            taskState = VolumeSerializableState.Deserialize(data);
        }

        private Volume GetVolume(int id)
        {
            return ServerCommonEnvironment.Storage.RunQuery(s => ServerCommonEnvironment.CommonStorageOperations.GetVolume(s, id));
        }

        public string TargetVolumeName
        {
            get
            {
                Volume target = GetVolume(taskState.volumeId);
                return target == null ? taskState.volumeId.ToString() : target.Name;
            }
        }

        public Volume SourceVolume
        {
            get { return GetVolume(taskState.sourceVolumeId); }
        }

        private IFileSystem Files(int volumeId)
        {
            return ServerCommonEnvironment.VolumeMounter.MountDedupFileSystem(GetVolume(volumeId));
        }

        public IIterativeScanner Scanner
        {
            get
            {
                var copier = new FileSystemCopier(Files(taskState.sourceVolumeId), ServiceFilesFolder, Files(taskState.volumeId), ServiceFilesFolder);
                return new IterativeScanner(copier, copier, TaskBound);
            }
        }

        public string LastDone
        {
            get { return taskState.lastDone; }
            set { taskState.lastDone = value; }
        }

        protected override TaskExecutionResult RunCustomAction(TaskState state)
        {
            switch (state)
            {
                case TaskState.CheckConditions:
                    taskState.sourceVolumeId = ServerCommonEnvironment.ServiceFilesVolume.Id;
                    break;
                case TaskState.CleanDestination:
                    RemoveServiceFiles(taskState.volumeId);
                    break;
                case TaskState.UpdateDbObjects:
                    var operations = ServerCommonEnvironment.CommonStorageOperations;
                    ServerCommonEnvironment.Storage.RunUpdate(s =>
                    {
                        operations.SetConfigParam(s, ConfigParameter.ServiceFilesVolumeId, taskState.volumeId.ToString());
                        foreach (ServerNode node in operations.GetServerList(s))
                        {
                            operations.EnqueueMessage(s, MessageType.RefreshServer, node.ID, null);
                        }
                    });
                    break;
                case TaskState.RemoveFilesFromSource:
                    RemoveServiceFiles(taskState.sourceVolumeId);
                    break;
                default:
                    return base.RunCustomAction(state);
            }
            return ServerCommonEnvironment.InProgress;
        }

        private void RemoveServiceFiles(int volumeId)
        {
            if (volumeId == taskState.volumeId && volumeId == taskState.sourceVolumeId)
            {
                return;
            }
            IFileSystem files = Files(volumeId);
            if (files.IsDir(ServiceFilesFolder))
            {
                files.DeleteDir(FileProperties.DiskOnly(ServiceFilesFolder), true);
            }
        }
    }
}
