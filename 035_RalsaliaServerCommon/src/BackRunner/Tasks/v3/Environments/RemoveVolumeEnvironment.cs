using System.Linq;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState;
using Ralsalia.Server.Common.BackRunner.TaskSteps;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.MessageQueue;

namespace Ralsalia.Server.Common.BackRunner.Tasks.v3.Environments
{
    /// <summary>
    /// Environment of removing a volume from the system: the servers unmount it and its record is
    /// deleted. A forced removal first takes away what still lies on it: the devices of its CVDs
    /// are disconnected and removed, the CVDs removed, the layers found on no other volume marked
    /// obsolete and the pending assignments of its layers cancelled.
    /// </summary>
    public class RemoveVolumeEnvironment : StateTableTaskEnvironment
    {
        private VolumeSerializableState taskState;
        private readonly bool force;

        public RemoveVolumeEnvironment(IServerCommonEnvironment serverCommonEnvironment, bool force, ExecutionCallback onComplete)
            : base(serverCommonEnvironment, onComplete)
        {
            this.force = force;
        }

        protected override TaskSerializableState SavedState
        {
            get { return taskState; }
        }

        public override void Deserialize(string data)
        {
            taskState = VolumeSerializableState.Deserialize(data);
        }

        public int VolumeId
        {
            get { return taskState.volumeId; }
        }

        protected override TaskExecutionResult RunCustomAction(TaskState state)
        {
            var operations = ServerCommonEnvironment.CommonStorageOperations;
            switch (state)
            {
                case TaskState.UnmountVolume:
                    ServerCommonEnvironment.Storage.RunUpdate(s =>
                    {
                        operations.SetVolumeState(s, VolumeId, force ? VolumeState.ForceRemoving : VolumeState.Removing);
                        foreach (ServerNode node in operations.GetServerList(s))
                        {
                            operations.EnqueueMessage(s, MessageType.UnmountVolumes, node.ID, VolumeId.ToString());
                        }
                    });
                    break;
                case TaskState.DisconnectDevice:
                    foreach (PvdId cvdId in CvdsOnVolume())
                    {
                        ServerCommonEnvironment.GetDeviceOperations().DisconnectCvdDevices(cvdId, true);
                    }
                    break;
                case TaskState.RemoveCvdFromDb:
                    foreach (PvdId cvdId in CvdsOnVolume())
                    {
                        ServerCommonEnvironment.GetDeviceOperations().RemoveCvdDevices(cvdId);
                        ServerCommonEnvironment.Storage.RunUpdate(s =>
                        {
                            operations.MarkCvdsForRemoval(s, new[] { cvdId }, true);
                            operations.RemoveCvd(s, cvdId);
                        });
                    }
                    break;
                case TaskState.RemoveBiFromDb:
                    ServerCommonEnvironment.Storage.RunUpdate(s =>
                    {
                        foreach (BaseImage layer in operations.GetVolume(s, VolumeId).Bis.Where(l => l.Volumes.All(v => v.Id == VolumeId)).ToList())
                        {
                            operations.RemoveBaseImageFromMissingVolume(s, layer.ID);
                        }
                    });
                    break;
                case TaskState.ClearLayerAssignments:
                    ServerCommonEnvironment.Storage.RunUpdate(s =>
                    {
                        foreach (BaseImage layer in operations.GetVolume(s, VolumeId).Bis.ToList())
                        {
                            operations.CancelPendingAssignments(s, layer.GetImageIdentifier(), VolumeId);
                        }
                    });
                    break;
                case TaskState.RemoveVolume:
                    ServerCommonEnvironment.Storage.RunUpdate(s =>
                    {
                        Volume volume = operations.GetVolume(s, VolumeId);
                        foreach (BaseImage layer in volume.Bis.ToList())
                        {
                            layer.Volumes.Remove(volume);
                        }
                        ServerCommonEnvironment.ManagementStorageOperations.RemoveVolume(s, VolumeId);
                    });
                    break;
                default:
                    return base.RunCustomAction(state);
            }
            return ServerCommonEnvironment.InProgress;
        }

        private PvdId[] CvdsOnVolume()
        {
            return ServerCommonEnvironment.Storage.RunQuery(s =>
            {
                Volume volume = ServerCommonEnvironment.CommonStorageOperations.GetVolume(s, VolumeId);
                return volume == null
                    ? new PvdId[0]
                    : ServerCommonEnvironment.CommonStorageOperations.GetCvdsResidingOnVolume(s, volume).Select(c => c.PvdId).ToArray();
            });
        }
    }
}
