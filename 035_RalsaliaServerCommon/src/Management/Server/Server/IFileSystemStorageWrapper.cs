/*
 * Reads stored data either for an image or for a PvdId on a given Volume: inventories, certificate
 * bundles and named objects of a reference type T. Overloads add an ArchiveInfo argument.
 */
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Server
{
    public interface IFileSystemStorageWrapper
    {
        MachineInventory GetBiInventory(ImageIdentifier biId);
        MachineInventory GetCvdInventory(PvdId cvdId, Volume volume);

        MachineInventory GetCvdInventory(PvdId cvdId, Volume volume, ArchiveInfo archiveInfo);

        CertificateBundle GetCertificateBundle(PvdId cvdId, Volume volume);

        CertificateBundle GetCertificateBundle(PvdId cvdId, Volume volume, ArchiveInfo archiveInfo);

        /// <summary>
        /// The class constraint on T lets these calls return null as T.
        /// </summary>
        T GetBiCvdObject<T>(string objectName, ImageIdentifier biId)
            where T : class;

        T GetCvdObject<T>(string objectName, PvdId cvdId, Volume volume, ArchiveInfo archiveInfo)
            where T : class;

        T GetCvdObject<T>(string objectName, PvdId cvdId, Volume volume)
            where T : class;
    }
}
