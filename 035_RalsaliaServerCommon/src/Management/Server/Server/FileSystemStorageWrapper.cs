using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.Management.Server.Server
{
    /// <summary>
    /// Reads the objects a CVD or a layer keeps beside its files (machine inventory, certificate
    /// bundle, driver bundle...): a CVD's from its current image or from one of its snapshots on
    /// its volume, a layer's from the version folder on the volume that holds it. A missing
    /// object, or a layer no volume holds, gives null.
    /// </summary>
    public class FileSystemStorageWrapper : IFileSystemStorageWrapper
    {
        private readonly IServerCommonEnvironment environment;

        public FileSystemStorageWrapper(IServerCommonEnvironment environment)
        {
            this.environment = environment;
        }

        public MachineInventory GetBiInventory(ImageIdentifier biId)
        {
            return GetBiCvdObject<MachineInventory>("machineInventory.xml", biId);
        }

        public MachineInventory GetCvdInventory(PvdId cvdId, Volume volume)
        {
            return GetCvdInventory(cvdId, volume, null);
        }

        public MachineInventory GetCvdInventory(PvdId cvdId, Volume volume, ArchiveInfo archiveInfo)
        {
            return GetCvdObject<MachineInventory>("machineInventory.xml", cvdId, volume, archiveInfo);
        }

        public CertificateBundle GetCertificateBundle(PvdId cvdId, Volume volume)
        {
            return GetCertificateBundle(cvdId, volume, null);
        }

        public CertificateBundle GetCertificateBundle(PvdId cvdId, Volume volume, ArchiveInfo archiveInfo)
        {
            return GetCvdObject<CertificateBundle>("certificateBundle.xml", cvdId, volume, archiveInfo);
        }

        public T GetBiCvdObject<T>(string objectName, ImageIdentifier biId) where T : class
        {
            Volume location = environment.GetBiLocator().GetBiLocation(biId);
            if (location == null)
            {
                return null;
            }
            IFileSystem layer = new MountedFileSystem(environment.VolumeMounter.MountDedupFileSystem(location),
                                                      StaticUtils.ConstructBiVersionPath(biId));
            return layer.XmlDeserializeObject<T>(StaticUtils.ConstructCvdObjectPath(objectName));
        }

        /// <summary>
        /// A null snapshot reads the CVD's current image.
        /// </summary>
        public T GetCvdObject<T>(string objectName, PvdId cvdId, Volume volume, ArchiveInfo archiveInfo) where T : class
        {
            IFileSystem fileSystem = environment.VolumeMounter.MountDedupFileSystem(volume);
            IDedupIndex dedupIndex = environment.VolumeMounter.MountDedupIndex(volume);
            IFileOpener image = CvdAccessor.CreateMachineFileSystem(environment, cvdId, volume, fileSystem, dedupIndex).GetArchiveOpener(archiveInfo);
            return image.XmlDeserializeObject<T>(StaticUtils.ConstructCvdObjectPath(objectName));
        }

        public T GetCvdObject<T>(string objectName, PvdId cvdId, Volume volume) where T : class
        {
            return GetCvdObject<T>(objectName, cvdId, volume, null);
        }
    }
}
