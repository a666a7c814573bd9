using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Stores;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    /// <summary>
    /// Has each of the given layers that the volume lacks cloned onto it.
    /// </summary>
    public class CloneBaseImagesStore : ICloneBaseImagesStore
    {
        private readonly IBiCloneHelper biCloneHelper;

        public CloneBaseImagesStore(IBiCloneHelper biCloneHelper)
        {
            this.biCloneHelper = biCloneHelper;
        }

        /// <summary>
        /// True when any layer had to be cloned.
        /// </summary>
        public bool CloneBiIfNeeded(IList<ImageIdentifier> layers, Volume volume)
        {
            return layers.Aggregate(false, (cloned, layer) => biCloneHelper.CloneBiIfNeeded(layer, volume) | cloned);
        }

        public bool CloneBiIfNeeded(IList<BaseImage> layers, Volume volume)
        {
            return CloneBiIfNeeded(layers.Select(l => l.GetImageIdentifier()).ToList(), volume);
        }
    }
}
