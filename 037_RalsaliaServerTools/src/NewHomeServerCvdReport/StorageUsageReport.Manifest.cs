using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Tools.Common;

namespace Ralsalia.Server.Tools.NewHomeServerCvdReport
{
    public partial class StorageUsageReport
    {
        /// <summary>
        /// The CVD's current manifest, read from the volume that holds the CVD.
        /// </summary>
        private IStreamingManifest GetCvdManifest(long id)
        {
            var cvdId = new PvdId(id);
            var cvdFileSystem = CvdAccessor.CreateMachineFileSystem(new NonClusteredServerCommonEnvironment(), cvdId,
                VolumeMountingUtils.MountVolumeOfCvd(args.storageRoot, cvdId), null);
            return ManifestUtils.GetBinaryStreamingManifest(cvdFileSystem.GetCombinedFileOpener().FileOpener, "manifest");
        }
    }
}
