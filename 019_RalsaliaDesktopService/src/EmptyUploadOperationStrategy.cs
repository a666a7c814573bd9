/*
 * Empty-upload variant of the upload strategy: the upload manifest is molded as empty, only the
 * basic CVD objects are uploaded, and both reported states come from the EmptyUpload family.
 */
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
    public class EmptyUploadOperationStrategy : IUploadOperationStrategy
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof (EmptyUploadOperationStrategy));

        public EmptyUploadOperationStrategy()
        {
            logger.TraceFormat("Created");
        }

        public void CalculateUploadManifest()
        {
            T.Self.GetUploadManifestMolder().MoldEmptyUploadManifest();
        }

        public void UploadCvdObjects()
        {
            T.Self.UploadBasicCvdObjects();
        }

        public DesktopState UploadState
        {
            get { return DesktopState.EmptyUpload; }
        }

        public DesktopState InitializingUploadState
        {
            get { return DesktopState.EmptyUpload_Initializing; }
        }

        /// <summary>
        /// Zero ticks is returned unconditionally, so callers get the same value on every call.
        /// </summary>
        public long GetLastUploadSnapshotTicks()
        {
            return 0;
        }
    }
}
