/*
 * Fills every part of the fetched data with machine inventories for its desired and actual base
 * images, its desired and actual layers, and its own layer. Each inventory is read from disk at
 * most once per image identifier, then served from an instance dictionary for as long as the
 * fetcher lives. A disk read mounts the image's dedup file system and deserializes
 * machineInventory.xml from it. Storage errors become faults tagged with the major code given to
 * the constructor.
 */
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.Events;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Server.Reports.ProgramList.DataFetching
{
    public class CachingLayerMachineInventoryFetcher : DiskBasedDataFetcher
    {
        private readonly ServerEventMajorCode majorCode;

        public CachingLayerMachineInventoryFetcher(ServerEventMajorCode majorCode)
        {
            this.majorCode = majorCode;
        }

        /// <summary>
        /// Null results are cached as well, so an image with no location is looked up only once.
        /// </summary>
        private readonly IDictionary<ImageIdentifier, MachineInventory> cachedInventories =
            new Dictionary<ImageIdentifier, MachineInventory>();

        protected override void InternalFetch(ProgramListDataToFetch dataToFetch, ProgramListFetchedData data)
        {
            foreach (var part in data.ObjectsToProcess)
            {
                part.DesiredBiInventory = GetMachineInventoryFromCache(part.DesiredBi);
                part.ActualBiInventory = GetMachineInventoryFromCache(part.ActualBi);
                // Null layer lists become empty lists, so later code can iterate them without
                // checks. A null layer inside a list yields a null inventory.
                part.ActualLayerInventories = part.ActualLayers != null
                    ? part.ActualLayers.Select(GetMachineInventoryFromCache).ToList()
                    : new List<MachineInventory>();
                part.DesiredLayerInventories = part.DesiredLayers != null
                    ? part.DesiredLayers.Select(GetMachineInventoryFromCache).ToList()
                    : new List<MachineInventory>();
                part.LayerInventory = GetMachineInventoryFromCache(part.Layer);
            }
        }

        private MachineInventory GetMachineInventoryFromCache(BaseImage layer)
        {
            // A null image gives a null inventory and is never cached.
            if (layer == null) return null;
            var identifier = layer.GetImageIdentifier();
            if (!cachedInventories.Keys.Contains(identifier))
            {
                cachedInventories[identifier] = GetLayerMachineInventoryFromDisk(identifier);
            }
            return cachedInventories[identifier];
        }

        private MachineInventory GetLayerMachineInventoryFromDisk(ImageIdentifier identifier)
        {
            // With no location there is nothing to mount, so null is returned before any disk
            // work.
            var biLocation = ManagementEnvironment.GetBiLocator().GetBiLocation(identifier);
            if (biLocation==null) return null;
            return WrapDiskOperation(() =>
            {
                // Mounts the dedup file system at the location and reads under the version path
                // built from the identifier. The location's name appears in any fault raised.
                var mountedFilesystem = ManagementEnvironment.GetVolumeMounter().MountDedupFileSystem(biLocation);
                IFileSystem fs = new MountedFileSystem(mountedFilesystem, StaticUtils.ConstructBiVersionPath(identifier));
                return XmlUtils.XmlDeserializeObject<MachineInventory>(fs, StaticUtils.ConstructCvdObjectPath("machineInventory.xml"));
            },majorCode,biLocation);
        }
    }
}
