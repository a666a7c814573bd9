using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.FileSystem
{
    /// <summary>
    /// Where the base images and layers are, as the database keeps it (the volumes each is on). An
    /// image is taken from a mounted volume where it is on one.
    /// </summary>
    public class BiLocator : IBiLocator
    {
        private readonly IPureDatabaseEnvironment environment;

        public BiLocator(IPureDatabaseEnvironment environment)
        {
            this.environment = environment;
        }

        public bool IsOnVolume(ImageIdentifier biIdentifier, Volume volume)
        {
            return GetBiLocations(biIdentifier).Any(v => v.Id == volume.Id);
        }

        /// <summary>
        /// Null where the image is on no volume.
        /// </summary>
        public Volume GetBiLocation(ImageIdentifier biIdentifier)
        {
            IList<Volume> locations = GetBiLocations(biIdentifier);
            return locations.FirstOrDefault(v => v.State == VolumeState.Mounted) ?? locations.FirstOrDefault();
        }

        public Volume GetBiLocationWithPriority(ImageIdentifier biIdentifier, Volume priorityVolume)
        {
            IList<Volume> locations = GetBiLocations(biIdentifier);
            return (priorityVolume == null ? null : locations.FirstOrDefault(v => v.Id == priorityVolume.Id))
                   ?? locations.FirstOrDefault(v => v.State == VolumeState.Mounted) ?? locations.FirstOrDefault();
        }

        public IList<Volume> GetBiLocations(ImageIdentifier biIdentifier)
        {
            return environment.Storage.RunQuery(s => environment.CommonStorageOperations.GetLayerVolumes(s, biIdentifier));
        }

        public IList<ImageIdentifier> GetBisOnVolume(Volume volume)
        {
            return environment.Storage.RunQuery(s => environment.CommonStorageOperations.GetLayersOnVolume(s, volume.Id));
        }
    }
}
