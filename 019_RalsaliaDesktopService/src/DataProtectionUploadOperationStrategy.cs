/*
 * Upload strategy for data protection: it builds the upload manifest, uploads the CVD objects and
 * reports which desktop states the upload runs in. The constructor fetches the manifest molder and
 * container once, and both are reused for every call. CalculateUploadManifest builds a
 * forced-upload manifest when the container reports an old server machine version or a need for a
 * forced upload, and the regular manifest otherwise.
 */
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
    public class DataProtectionUploadOperationStrategy : IUploadOperationStrategy
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof(DataProtectionUploadOperationStrategy));

        public DataProtectionUploadOperationStrategy()
        {
            logger.TraceFormat("Created");
            molder = T.Self.GetUploadManifestMolder();
            container = T.Self.GetContainer();
        }

        public void CalculateUploadManifest()
        {
            if (ContainerLore.OldServerMachineVersion(container) || ContainerLore.NeedForceUpload(container))
            {
                molder.MoldForceUploadManifest();
            }
            else
            {
                molder.MoldUploadManifest();
            }
        }

        public void UploadCvdObjects()
        {
            T.Self.UploadCvdObjects();
        }

        public DesktopState UploadState
        {
            get { return DesktopState.UploadChanges; }
        }

        public DesktopState InitializingUploadState
        {
            get { return DesktopState.UploadChanges_Initializing; }
        }

        /// <summary>
        /// The ticks are the timestamp of the current VSS snapshot.
        /// </summary>
        public long GetLastUploadSnapshotTicks()
        {
            return T.Self.GetVssSnapshot().GetSnapshotTimestamp();
        }

        private IUploadManifestMolder molder;

        private IContainer container;
    }
}
