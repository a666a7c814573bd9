/*
 * Clones images onto a volume when needed. Layers can be given as identifiers or as BaseImage
 * objects, and each overload returns a bool.
 */
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Stores
{
    public interface ICloneBaseImagesStore
    {
        bool CloneBiIfNeeded(IList<ImageIdentifier> layers, Volume volume);
        bool CloneBiIfNeeded(IList<BaseImage> layers, Volume volume);
    }
}
