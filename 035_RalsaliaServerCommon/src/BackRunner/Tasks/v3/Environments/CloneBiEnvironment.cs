using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.Scanners;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments;
using Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.BackRunner.Tasks.v3.Environments
{
    /// <summary>
    /// Environment of cloning layers onto a volume, one after the other: the layer's folder is
    /// copied from the volume it lies on to the target volume, the layer is recorded on the target
    /// volume, and the assignments that waited for the copy go on. When the task fails, the
    /// assignments still waiting for a layer not yet cloned are cancelled.
    /// </summary>
    public class CloneBiEnvironment : KeyedTaskEnvironment, IScannerEnvironment
    {
        private const string KeyLayers = "Layers";
        private const string KeyVolumeId = "VolumeId";
        private const string KeyIndex = "Index";
        private const string KeyLastDone = "LastDone";

        public CloneBiEnvironment(IServerCommonEnvironment serverCommonEnvironment, ExecutionCallback onComplete)
            : base(serverCommonEnvironment, onComplete)
        {
        }

        public static string CreateTaskString(TaskId taskId, IList<ImageIdentifier> layers, int volumeId)
        {
            return KeyedSerializableState.Create(taskId, TaskState.Starting, new Dictionary<string, string>
            {
                { KeyLayers, SimpleSerializer.ToString(layers) }, { KeyVolumeId, volumeId.ToString() }, { KeyIndex, "0" }
            });
        }

        public IList<ImageIdentifier> Layers
        {
            get { return SimpleSerializer.FromString(taskState[KeyLayers]).Select(ImageIdentifier.Parse).ToList(); }
        }

        public int Index
        {
            get { return int.Parse(taskState[KeyIndex]); }
        }

        private ImageIdentifier Layer
        {
            get { return Layers[Index]; }
        }

        private int VolumeId
        {
            get { return int.Parse(taskState[KeyVolumeId]); }
        }

        public IList<string> LayerNames
        {
            get
            {
                return ServerCommonEnvironment.Storage.RunQuery(s => Layers.Select(layer =>
                {
                    BaseImage image = ServerCommonEnvironment.CommonStorageOperations.GetBaseImageByBiIdentifier(s, layer, true);
                    return image == null ? layer.ToString() : image.Name;
                }).ToList());
            }
        }

        /// <summary>
        /// True when the task goes on with the next layer.
        /// </summary>
        public bool MoveToNextLayer()
        {
            if (Index + 1 >= Layers.Count)
            {
                return false;
            }
            taskState[KeyIndex] = (Index + 1).ToString();
            return true;
        }

        public Volume SourceVolume
        {
            get { return ServerCommonEnvironment.GetBiLocator().GetBiLocation(Layer); }
        }

        private Volume TargetVolume
        {
            get { return ServerCommonEnvironment.Storage.RunQuery(s => ServerCommonEnvironment.CommonStorageOperations.GetVolume(s, VolumeId)); }
        }

        public IIterativeScanner Scanner
        {
            get
            {
                string folder = Layer.ConstructBiVersionPath();
                var copier = new FileSystemCopier(ServerCommonEnvironment.VolumeMounter.MountDedupFileSystem(SourceVolume), folder,
                    ServerCommonEnvironment.VolumeMounter.MountDedupFileSystem(TargetVolume), folder);
                return new IterativeScanner(copier, copier, TaskBound);
            }
        }

        public string LastDone
        {
            get { return taskState[KeyLastDone]; }
            set { taskState[KeyLastDone] = value; }
        }

        protected override TaskExecutionResult RunCustomAction(TaskState state)
        {
            var operations = ServerCommonEnvironment.CommonStorageOperations;
            switch (state)
            {
                case TaskState.UpdateDbObjects:
                    ServerCommonEnvironment.Storage.RunUpdate(s =>
                    {
                        BaseImage image = operations.GetBaseImageByBiIdentifier(s, Layer, true);
                        Volume target = operations.GetVolume(s, VolumeId);
                        if (image.Volumes.All(v => v.Id != VolumeId))
                        {
                            image.Volumes.Add(target);
                        }
                        foreach (Assignment assignment in operations.GetAssignmentsPendingBiClone(s, Layer, VolumeId))
                        {
                            assignment.Status = (int)AssignmentStatus.Pending;
                        }
                    });
                    break;
                case TaskState.MoveToNextEntity:
                    break;
                case TaskState.AbortCurrentAction:
                    ServerCommonEnvironment.Storage.RunUpdate(s =>
                    {
                        foreach (ImageIdentifier layer in Layers.Skip(Index))
                        {
                            operations.CancelPendingAssignments(s, layer, VolumeId);
                        }
                    });
                    break;
                default:
                    return base.RunCustomAction(state);
            }
            return ServerCommonEnvironment.InProgress;
        }
    }
}
