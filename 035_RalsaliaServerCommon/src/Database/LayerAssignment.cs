using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Database
{
    /// <summary>
    /// One combination of layers to apply: the base layer (null for none), the app layers to
    /// apply, the layers to remove, and the update flags. Combinations with the same values are
    /// equal, so CVDs that need the same combination share one apply task.
    /// </summary>
    public class LayerAssignment
    {
        public LayerAssignment(ImageIdentifier baseImage, IList<ImageIdentifier> addedLayers, IList<ImageIdentifier> removedLayers,
                               bool updateIfNeeded, bool updateDefault)
        {
            BaseImage = baseImage;
            AddedLayers = addedLayers;
            RemovedLayers = removedLayers;
            UpdateIfNeeded = updateIfNeeded;
            UpdateDefault = updateDefault;
        }

        public ImageIdentifier BaseImage { get; private set; }

        public IList<ImageIdentifier> AddedLayers { get; private set; }

        public IList<ImageIdentifier> RemovedLayers { get; private set; }

        public bool UpdateIfNeeded { get; private set; }

        public bool UpdateDefault { get; private set; }

        public override bool Equals(object obj)
        {
            var other = obj as LayerAssignment;
            if (ReferenceEquals(null, other)) return false;
            return Equals(BaseImage, other.BaseImage) && AddedLayers.SequenceEqual(other.AddedLayers) &&
                   RemovedLayers.SequenceEqual(other.RemovedLayers) && UpdateIfNeeded == other.UpdateIfNeeded &&
                   UpdateDefault == other.UpdateDefault;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int result = BaseImage != null ? BaseImage.GetHashCode() : 0;
                result = AddedLayers.Aggregate(result, (hash, layer) => (hash * 397) ^ layer.GetHashCode());
                result = RemovedLayers.Aggregate(result * 31, (hash, layer) => (hash * 397) ^ layer.GetHashCode());
                result = (result * 397) ^ UpdateIfNeeded.GetHashCode();
                result = (result * 397) ^ UpdateDefault.GetHashCode();
                return result;
            }
        }
    }
}
