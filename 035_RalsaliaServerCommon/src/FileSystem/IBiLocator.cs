using Ralsalia.Common.SerializedObjects;
using System.Collections.Generic;

namespace Ralsalia.Server.Common.FileSystem {
    /// <summary>
    /// Represents a base image locator, capable of bi-to-volume and volume-to-bi queries.
    /// </summary>
    public interface IBiLocator {
        /// <summary>
        /// Is BI on given volume.
        /// </summary>
        /// <param name="biIdentifier"></param>
        /// <param name="volume"></param>
        /// <returns></returns>
        bool IsOnVolume(ImageIdentifier biIdentifier, Volume volume);

        /// <summary>
        /// Gets the location of a BI.
        /// </summary>
        /// <param name="biIdentifier"></param>
        /// <returns></returns>
        Volume GetBiLocation(ImageIdentifier biIdentifier);

        /// <summary>
        /// Gets the bi location, under the constraint that, if exists, it would be located on the given priority volume.
        /// </summary>
        /// <param name="biIdentifier"></param>
        /// <param name="priorityVolume"></param>
        /// <returns></returns>
        Volume GetBiLocationWithPriority(ImageIdentifier biIdentifier, Volume priorityVolume);

        /// <summary>
        /// Gets the bis locations.
        /// </summary>
        /// <returns></returns>
        IList<Volume> GetBiLocations(ImageIdentifier biIdentifier);

        /// <summary>
        /// This is the inverse query of GetBiLocations: it lists the base images held on one
        /// volume. IsOnVolume answers the same question for a single image and volume pair.
        /// </summary>
        IList<ImageIdentifier> GetBisOnVolume(Volume volume);
    }
}
