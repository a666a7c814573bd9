using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    /// <summary>
    /// Has a layer cloned onto a volume that lacks it: a layer is on the volumes it lists, and a
    /// missing one gets a clone task of its own.
    /// </summary>
    public class BiCloneHelper : IBiCloneHelper
    {
        private readonly IServerCommonEnvironment environment;
        private readonly ITaskCreator taskCreator;
        private readonly ITaskMonitor taskMonitor;

        public BiCloneHelper(IServerCommonEnvironment environment, ITaskCreator taskCreator, ITaskMonitor taskMonitor)
        {
            this.environment = environment;
            this.taskCreator = taskCreator;
            this.taskMonitor = taskMonitor;
        }

        private static bool IsOn(BaseImage layer, Volume volume)
        {
            return layer.Volumes != null && layer.Volumes.Any(v => v.Id == volume.Id);
        }

        private void Clone(ImageIdentifier layer, Volume volume)
        {
            var layers = new List<ImageIdentifier> { layer };
            taskCreator.CloneBi(layers, taskMonitor.CreateCloneBaseImageTask(layers, volume.Id), volume);
        }

        /// <summary>
        /// True when the layer had to be cloned.
        /// </summary>
        public bool CloneBiIfNeeded(ImageIdentifier biIdentifier, Volume volume)
        {
            BaseImage layer = environment.Storage.RunQuery(s => environment.CommonStorageOperations.GetBaseImageByBiIdentifier(s, biIdentifier, true));
            if (IsOn(layer, volume))
            {
                return false;
            }
            Clone(biIdentifier, volume);
            return true;
        }

        /// <summary>
        /// Returns the CVDs whose volume lacked the layer, which must wait for its clone.
        /// </summary>
        public IList<Pvd> CloneBiIfNeeded(IEnumerable<Pvd> cvds, BaseImage baseImage)
        {
            var waiting = cvds.Where(c => c.Volume != null && !IsOn(baseImage, c.Volume)).ToList();
            foreach (Volume volume in waiting.Select(c => c.Volume).GroupBy(v => v.Id).Select(g => g.First()))
            {
                Clone(baseImage.GetImageIdentifier(), volume);
            }
            return waiting;
        }
    }
}
