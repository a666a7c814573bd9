/*
 * Represents one server-to-device download and builds its SubTransaction record when the request
 * is created. Each constructor stores the connector and image type, then derives the transaction
 * type from the image type and, for the base-image form, from the image's layer type. That
 * transaction type later decides whether a download cancel stops the request and whether it counts
 * as a file-level restore. DownloadManager and TransferManifest are assigned through setters after
 * construction, and Terminate depends on DownloadManager being set.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Net.DataTransfer;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Server;
using Ralsalia.Server.Server.Download;

namespace Ralsalia.Server.Server.RequestStates
{
    public class DownloadRequest : DataTransferRequestBase
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(DownloadRequest));

        private readonly IServerConnector context;
        private readonly ImageType imageType;
        public IDownloadManager DownloadManager { get; set; }
        public IStreamingManifest TransferManifest { get; set; }

        /// <summary>
        /// Builds the record from a base image, so an app layer can become UpdateAppLayer; the
        /// constructor below builds it from a machine version and uses the image type alone.
        /// </summary>
        public DownloadRequest(IServerEnvironment env, IServerConnector context, long requestId, ImageType imageType, BaseImage bi)
            : base(env, requestId)
        {
            this.context = context;
            this.imageType = imageType;
            InitTransactionInfo(bi);
        }

        public DownloadRequest(IServerEnvironment env, IServerConnector context, long requestId, ImageType imageType, ImageVersion machineVersion)
            : base(env, requestId)
        {
            this.context = context;
            this.imageType = imageType;
            InitTransactionInfo(machineVersion);
        }

        public ImageType ImageType
        {
            get
            {
                return imageType;
            }
        }

        public IServerConnector Context
        {
            get
            {
                return context;
            }
        }

        private void InitTransactionInfo(BaseImage bi)
        {

            var now = DateTime.UtcNow;
            // Without CVD access on the connector, the record gets PvdId 0 and an empty name.
            PvdId pvdId = context.CvdAccesses != null ? context.CvdAccesses.Info.PvdId : new PvdId(0L);
            string pvdName = context.CvdAccesses != null ? context.CvdAccesses.Info.Name : string.Empty;

            // Start and last-update times are the same UTC instant; the record starts InProgress
            // with this server's id.
            TransactionInfo = new SubTransaction(pvdId, pvdName, now, now, GetTransactionType(imageType, bi), bi)
            {
                ServerId = env.ServerCommonEnvironment.ServerId,
                Status = ServerError.InProgress
            };
        }

        private void InitTransactionInfo(ImageVersion machineVersion)
        {
            DateTime now = DateTime.UtcNow;
            PvdId pvdId = context.CvdAccesses != null ? context.CvdAccesses.Info.PvdId : new PvdId(0L);
            string pvdName = context.CvdAccesses != null ? context.CvdAccesses.Info.Name : string.Empty;

            TransactionInfo = new SubTransaction(pvdId, pvdName, now, now, GetTransactionType(imageType), machineVersion)
            {
                ServerId = env.ServerCommonEnvironment.ServerId,
                Status = ServerError.InProgress
            };
        }

        public bool IsFileLevelRestore()
        {
            return TransactionInfo.TransactionType == TransactionType.FileLevelRestore;
        }

        /// <summary>
        /// An app layer is recorded as an app layer update rather than a base image update; a null
        /// image keeps UpdateBaseImage.
        /// </summary>
        private static TransactionType GetTransactionType(ImageType imageType, BaseImage bi)
        {
            // Example: ImageType.BI with an app-layer image gives UpdateAppLayer, while
            // ImageType.Machine with the same image stays RestorePrefetch, because the override
            // only applies to UpdateBaseImage.
            var result = GetTransactionType(imageType);
            if (result == TransactionType.UpdateBaseImage && bi != null && bi.LayerType == LayerType.App)
            {
                result = TransactionType.UpdateAppLayer;
            }
            return result;
        }

        private static TransactionType GetTransactionType(ImageType imageType)
        {
            // Machine and User both map to RestorePrefetch.
            switch (imageType)
            {
                case ImageType.BI:
                    return TransactionType.UpdateBaseImage;
                case ImageType.Machine:
                    return TransactionType.RestorePrefetch;
                case ImageType.MachineStreaming:
                    return TransactionType.RestoreStreaming;
                case ImageType.Win7Migration:
                    return TransactionType.WindowsOsMigration;
                case ImageType.FileRestore:
                    return TransactionType.FileLevelRestore;
                case ImageType.BIVerification:
                    return TransactionType.BaseImageVerification;
                case ImageType.BICaching:
                    return TransactionType.BaseImageCaching;
                case ImageType.DriversNToolsCaching:
                    return TransactionType.DriversAndToolsCaching;
                case ImageType.User:
                    return TransactionType.RestorePrefetch;
                case ImageType.Drivers:
                    return TransactionType.DriversAndTools;
                case ImageType.DeviceProvisioning:
                    return TransactionType.DeviceProvisioning;
                // Any image type not listed, including ones added later, is recorded as
                // FileLevelRestore.
                default:
                    return TransactionType.FileLevelRestore;
            }
        }

        public override void Terminate(TerminationSource terminationSource, AbortCompletedCallback callback)
        {
            // The finally block still hands the callback to Cleanup when DownloadManager.Terminate
            // throws; the exception then propagates to the caller.
            try
            {
                DownloadManager.Terminate(terminationSource);
            }
            finally
            {
                Cleanup(false, callback);
            }
        }

        /// <summary>
        /// Downloads are never stopped because an upload starts.
        /// </summary>
        public override bool IsTerminateOnUpload()
        {
            return false;
        }

        public override bool IsTerminateOnCancelDownload()
        {
            // Only the device's own downloads are stopped by a cancel; caching of base images and
            // of drivers and tools, and file level restores keep running.
            switch (TransactionInfo.TransactionType)
            {
                case TransactionType.UpdateBaseImage:
                case TransactionType.RestorePrefetch:
                case TransactionType.RestoreStreaming:
                case TransactionType.WindowsOsMigration:
                case TransactionType.BaseImageVerification:
                case TransactionType.UpdateAppLayer:
                case TransactionType.DriversAndTools:
                case TransactionType.DeviceProvisioning:
                    logger.InfoFormat("Cancel download of type {0}", TransactionInfo.TransactionType);
                    return true;
                default:
                    logger.DebugFormat("Download of type {0} not cancelled", TransactionInfo.TransactionType);
                    return false;
            }
        }

        public override bool IsBiCachingRequest(ImageIdentifier biIdentifier)
        {
            // The image type is checked first, so the transaction's base image is read only for
            // caching requests.
            return imageType == ImageType.BICaching && biIdentifier == TransactionInfo.BaseImage.GetImageIdentifier();
        }
    }
}
