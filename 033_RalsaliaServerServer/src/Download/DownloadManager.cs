/*
 * Runs one server-side download request through its phases. CreateDownloadRequest checks that the
 * device's container is resumed and that the requested image version is acceptable. It then picks
 * file openers and a dedup index according to the image type, and returns a DownloadRequest with a
 * prepare-phase data handler tied to the manifest id. TransferData must come next: it reads the
 * request's transfer manifest, sets progress counters, builds the supplier queue, supplier and
 * completion handler, and starts sending blocks to the client. Terminate and Finish report the
 * outcome through that completion handler; before it exists, Terminate answers with a direct
 * prepare response instead.
 */
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Net.DataTransfer;
using Ralsalia.Net.Client;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Drivers;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Common.Server;
using Ralsalia.Server.Server;
using Ralsalia.Server.Server.Database;
using Ralsalia.Server.Server.RequestStates;
using ConfigEnvironments = Ralsalia.Common.ConfigEnvironments;

namespace Ralsalia.Server.Server.Download
{
    public class DownloadManager : IDownloadManager
    {
        /// <summary>
        /// Shared by every instance of this class.
        /// </summary>
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(DownloadManager));

        private readonly IServerEnvironment env;
        private readonly IServerConnector context;
        private readonly IThrottleManager throttleManager;

        /// <summary>
        /// Tags every response and transmitted block so the client can match them to this download.
        /// </summary>
        private readonly long requestId;
        /// <summary>
        /// May be null; it is released only through ReleaseDownloadBiThrottleHandler, which checks
        /// both null and IsDone.
        /// </summary>
        private readonly ThrottleRequestHandle downloadBiRequestHandle;

        /// <summary>
        /// Set by CreateDownloadRequest; TransferData, AddPriorityFile and the queue setup all read
        /// it, so they must not run before it.
        /// </summary>
        private DownloadRequest downloadRequest;
        /// <summary>
        /// Set in the transfer phase; AddPriorityFile pulses it after a boost.
        /// </summary>
        private MultiFileSupplier streamSupplier;
        /// <summary>
        /// Stays null unless the image type is MachineStreaming, because only that type gets a
        /// boostable queue.
        /// </summary>
        private IPriorityBooster priorityBooster;

        /// <summary>
        /// fileOpeners and dedupIndex are chosen per image type in the Create*DownloadRequest
        /// helpers and consumed later by the supplier.
        /// </summary>
        private IFileOpenerIndex fileOpeners;
        private IDedupIndex dedupIndex;

        /// <summary>
        /// Created only in CreateSupplier during TransferData; Terminate uses its null state to
        /// tell whether transfer has started.
        /// </summary>
        private DownloadCompletion completionHandler;

        public DownloadManager(IServerEnvironment env, IServerConnector context, 
                               IThrottleManager throttleManager, ThrottleRequestHandle downloadBiRequestHandle, long requestId)
        {
            this.env = env;
            this.context = context;
            this.throttleManager = throttleManager;
            this.requestId = requestId;
            this.downloadBiRequestHandle = downloadBiRequestHandle;
        }

        // Download FLOW: 1) CreateDownloadRequest (Server)
        public DownloadRequest CreateDownloadRequest(FullDownloadInfo downloadInfo)
        {
            // Any state other than Resumed rejects the request, and the error records whether the
            // suspension was manual.
            ContainerMode containerMode = GetContainerMode();
            if (containerMode != ContainerMode.Resumed)
            {
                logger.InfoFormat("Download preparation phase failed for device {0}, device-mode should be 'resumed'", context.DeviceId);
                throw new ServerStatusException(new CvdSuspendedError(containerMode == ContainerMode.ManuallySuspended));
            }
            
            var imageInfo = downloadInfo.imageInfo;
            // The version is checked before any file system or index is mounted, so a rejected
            // request mounts nothing.
            CheckForCorrectVersion(imageInfo.ImageType, imageInfo.ImageIdentifier);
            
            // The order of checks decides the type. BI-like types come first, then FileRestore,
            // then the two driver types. Every remaining type, including Machine and
            // MachineStreaming, takes the machine path.
            if (IsBiType(imageInfo.ImageType))
            {
                downloadRequest = CreateBiDownloadRequest(imageInfo);
            }
            else if(imageInfo.ImageType == ImageType.FileRestore)
            {
                downloadRequest = CreateFlrDownloadRequest(imageInfo);
            }
            else if (IsDriversType(imageInfo.ImageType))
            {
                downloadRequest = CreateDriverDownloadRequest(imageInfo, downloadInfo.usmtRedirect);
            }
            else
            {
                downloadRequest = CreateMachineDownloadRequest(imageInfo.ImageType, imageInfo.ImageIdentifier);
            }

            // This prepare-phase handler is replaced by a transfer handler in
            // PrepareRequestForDataTransfer.
            var downloadHandler = PrepareDownloadHandler(downloadInfo.manifestId, imageInfo.ImageType == ImageType.FileRestore);
            downloadRequest.DataHandler = downloadHandler;
            downloadRequest.DownloadManager = this;
			return downloadRequest;
        }

        // Download FLOW: 3) TransferData (Server)
        public void TransferData(int blockSize, long filesCurrent, long filesTotal, long filesDownload,
                                 long bytesCurrent, long bytesTotal, long bytesDownload)
        {
            // Must run before the transfer starts, because it builds streamSupplier and
            // completionHandler from the request's transfer manifest.
            PrepareRequestForDataTransfer(filesCurrent, filesTotal, filesDownload,
                bytesCurrent, bytesTotal, bytesDownload);

            // Container counters are kept for every download except file-level restore.
            if (!downloadRequest.IsFileLevelRestore())
            {
                env.ServerStorageAdapter.UpdateContainerCounter(context.DeviceId, filesCurrent, filesTotal,
                    bytesCurrent, bytesTotal, false);
            }

            // Blocks go back through the client callback tagged with this request's id.
            var xmit = new ServerToClientXmit(context.Callback, requestId);
            var dataTransferer = new DataTransferer(streamSupplier, blockSize, xmit);
            dataTransferer.BeginTransfer();
        }

        public void AddPriorityFile(Signature dataSignature, Signature metaSignature)
        {
            // Null both for non-streaming types and before TransferData has built the queue;
            // either way the call only logs a warning.
            if (priorityBooster == null)
            {
                logger.WarnFormat("AddPriorityFile was called while ImageType is {0} and not MachineStreaming as expected.", downloadRequest.ImageType);
                return;
            }
            priorityBooster.BoostToUrgentPriority(dataSignature);
            // EmptySignature means the file has no separate meta stream to boost.
            if (!metaSignature.Equals(Signature.EmptySignature))
            {
                priorityBooster.BoostToUrgentPriority(metaSignature);
            }

            // The supplier's block-diff streams are pulsed after boosting so that the new
            // priorities are seen.
            streamSupplier.PulseBlockDiffStreams();
        }
        
        public void ReleaseDownloadBiThrottleHandler()
        {
            // IsDone keeps a handle that is already finished from being released a second time, so
            // this method may be called repeatedly.
            if (downloadBiRequestHandle != null && !downloadBiRequestHandle.IsDone)
            {
                throttleManager.ReleaseHandle(downloadBiRequestHandle);
            }
        }

        // Download FLOW: 5) Terminate (Server)
        public void Terminate(TerminationSource terminationSource)
        {
            // The throttle handle is released first, so it is freed even when the response below
            // fails.
            ReleaseDownloadBiThrottleHandler();

            var errorTermination = ServerRequest.ToServerError(terminationSource);
            // Without a completion handler the transfer never started, so the error goes back as a
            // failed prepare response.
            if (completionHandler != null)
            {
                completionHandler.Finish(errorTermination);
            }
            else
            {
                context.Callback.OnPrepareResponse(requestId, errorTermination, false);
            }
        }

        // Download FLOW: 6) Finish (Server)
        public void Finish(ServerError status)
        {
            completionHandler.Finish(status);
        }

        private ContainerMode GetContainerMode()
        {
            return env.ServerStorageAdapter.GetDevice(context.DeviceId).State;
        }
        
        private void CheckForCorrectVersion(ImageType imageType, ImageIdentifier imageIdentifier)
        {
            // Machine and MachineStreaming may only ask for the CVD's current machine version.
            // FileRestore matches no branch here; its version is resolved later against the
            // archives.
            if (IsMachineType(imageType))
            {
                if (context.CvdAccesses.Info.MachineVersion != imageIdentifier.Version)
                {
                    logger.InfoFormat("Download preparation phase failed for machine, server-version='{0}', client-version='{1}'", 
                        context.CvdAccesses.Info.MachineVersion, imageIdentifier.Version);
                    throw new ServerStatusException(ServerError.BadImageVersion);
                }
            }
            else if (IsBiType(imageType))
            {
                // The base-image existence check is skipped when the forget-BI action flag is set,
                // or when the appLayersRequireBaseLayer setting is false.
                if (!InBiLessPath(context, imageIdentifier) && 
                    IsAppLayersRequireBaseLayer() && 
                    !env.ServerStorageAdapter.BaseImageExists(imageIdentifier))
                {
                    logger.InfoFormat("Download preparation phase failed for BI, version='{0}' doesn't exist", imageIdentifier);
                    throw new ServerStatusException(new ServerError(ServerError.Code.BaseImageNoLongerExists));
                }

                Container cnt = env.ServerStorageAdapter.GetDevice(context.DeviceId);
                // For a proxy device asking for BICaching, the pending-image check is skipped. A
                // plain Bi request from a proxy still goes through that check.
                if (cnt.IsProxyActive() && imageType == ImageType.BICaching) // check if device is proxy! already assigned all images in cvd
                {
                    logger.InfoFormat("Download BI request from proxy, BI: {0}", imageIdentifier);
                }
                else
                {
                  // Outside the proxy case, the requested BI must be the CVD's pending base image
                  // or one of its pending layers.
                  Pvd cvd = env.ServerStorageAdapter.GetCvd(context.DeviceId);
                  var archiveInfos = new List<ArchiveInfo>();
                  PvdInfo cvdInfo = env.ServerStorageAdapter.GetCvdInfo(cvd, archiveInfos);
                  if (ImageIsNotPending(imageIdentifier, cvdInfo))
                  {
                    logger.InfoFormat("Download preparation phase failed for BI, version='{0}' is not assigned to current CVD", imageIdentifier);
                    throw new ServerStatusException(ServerError.BadImageVersion);
                  }
                }
            }
            else if (IsDriversType(imageType))
            {
                // Drivers requests are never rejected here; the proxy case is only logged.
                if (imageType == ImageType.DriversNToolsCaching) // check if device is proxy
                {
                    Container container = env.ServerStorageAdapter.GetDevice(context.DeviceId);
                    if (container.IsProxyActive())
                    {
                        logger.InfoFormat("Download drivers and tools request from proxy");
                    }
                }
            }
        }

        private static bool IsAppLayersRequireBaseLayer()
        {
            // Defaults to true when the setting is absent.
            return ConfigEnvironments.ConfigEnvironment.GetConfigBool("appLayersRequireBaseLayer", true);
        }

        /// <summary>
        /// True when the CVD's action flags have forget-BI set, which waives the base-image
        /// existence check.
        /// </summary>
        private static bool InBiLessPath(IServerConnector context, ImageIdentifier biIdentifier)
        {
            if (ActionFlagsUtility.IsForgetBiSet(context.CvdAccesses.Info.ActionFlags))
            {
                logger.DebugFormat("GetBi* was called with possibly obsolete BI, bi={0}", biIdentifier);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns false when the id equals the pending base image or any pending layer, and true
        /// otherwise. For example, with pending base B and layers [L1, L2], asking for L2 gives
        /// false and asking for X gives true. A null layer list with no base match gives true.
        /// </summary>
        private static bool ImageIsNotPending(ImageIdentifier imageIdentifier, PvdInfo cvdInfo)
        {
            if (imageIdentifier.Equals(cvdInfo.PendingBaseImageIdentifier))
            {
                return false;
            }

            if (cvdInfo.PendingLayers == null)
            {
                logger.DebugFormat("There are no pending layers for CVD");
                return true;
            }

            bool isNotPendingLayer = true;
            foreach (ImageIdentifier id in cvdInfo.PendingLayers)
            {
                if (imageIdentifier.Equals(id))
                {
                    isNotPendingLayer = false;
                    break;
                }
            }
            if (isNotPendingLayer)
            {
                logger.DebugFormat("There is no pending base image for CVD");
                return true;
            }
            return false;
        }

        /// <summary>
        /// The five image types served from a base image volume.
        /// </summary>
        private static bool IsBiType(ImageType imageType)
        {
            return imageType == ImageType.BIVerification ||
                   imageType == ImageType.BI ||
                   imageType == ImageType.BICaching ||
                   imageType == ImageType.DeviceProvisioning ||
                   imageType == ImageType.Win7Migration;
        }
        private static bool IsDriversType(ImageType imageType)
        {
            return imageType == ImageType.Drivers ||
                   imageType == ImageType.DriversNToolsCaching;
        }

        private static bool IsMachineType(ImageType imageType)
        {
            return imageType == ImageType.Machine ||
                   imageType == ImageType.MachineStreaming;
        }

        private static bool IsMachineStreamingType(ImageType imageType)
        {
            return imageType == ImageType.MachineStreaming;
        }

        private IDataHandler PrepareDownloadHandler(Signature manifestId, bool isFileLevelRestore)
        {
            // The prepare-phase completion gets the mounted dedup file system of the CVD's volume,
            // and its OnComplete becomes the data handler's callback.
            var completionHandler = new PrepareDownloadCompletion(env, downloadRequest, manifestId, 
                                                                  env.VolumeMounter.MountDedupFileSystem(context.CvdAccesses.Info.Volume));
            return DataHandlerUtils.PrepareDownloadDataHandler(env, context, manifestId, 
                                                               completionHandler.OnComplete, isFileLevelRestore);
        }

        private DownloadRequest CreateBiDownloadRequest(ImageInfo imageInfo)
        {
            // The BI volume is looked up with a priority based on the CVD's own volume; dedup data
            // is then read from that same volume.
            BaseImage baseImage = env.ServerStorageAdapter.GetBaseImage(imageInfo.ImageIdentifier);
            Volume biVolume = env.ServerCommonEnvironment.GetBiLocator()
                .GetBiLocationWithPriority(imageInfo.ImageIdentifier, context.CvdAccesses.Info.Volume);
            logger.DebugFormat("Downloading BI ({0}) from volume {1}", imageInfo.ImageIdentifier, biVolume);

            IFileOpener biFileOpener = MountingUtils.MountBiFileSystem(
                env.VolumeMounter, imageInfo.ImageIdentifier, biVolume);

            // A single opener serves every path, because a BI download reads only from the base
            // image.
            fileOpeners = new SingleEntryFileOpenerIndex(biFileOpener);
            dedupIndex = env.VolumeMounter.MountDedupIndex(biVolume);
            
            return new DownloadRequest(env, context, requestId, imageInfo.ImageType, baseImage);
        }

        private DownloadRequest CreateFlrDownloadRequest(ImageInfo imageInfo)
        {
            IFileOpener streamingOpener;
            IList<ImageIdentifier> biIds;
            // The current version reads through the live layered file system. Any other version
            // must match an archive, or the request fails with ArchiveNoLongerAvailable.
            if(RequestForCurrentVersion(imageInfo))
            {
                streamingOpener = context.CvdAccesses.MachineFileSystem.GetLayeredFileOpener();
                biIds = MountingUtils.GetBiImageIdentifiers(env.ServerCommonEnvironment, env.CvdUtils, context.CvdAccesses);
            }
            else
            {
                var archiveInfo = GetArchiveId(context, imageInfo.ImageIdentifier.Version);
                if (archiveInfo == null)
                {
                    logger.InfoFormat("Download preparation phase failed - archive is not found for version " +
                                      "'{0}'", imageInfo.ImageIdentifier.Version);
                    throw new ServerStatusException(new ServerError(ServerError.Code.ArchiveNoLongerAvailable));
                }
                else
                {
                    streamingOpener = context.CvdAccesses.MachineFileSystem.GetArchiveOpener(archiveInfo);
                    // BI ids are taken from the archive, so the restore reads the base images that
                    // version was built on.
                    biIds = MountingUtils.GetBiImageIdentifiers(env.ServerCommonEnvironment, env.CvdUtils,
                                                                context.CvdAccesses, archiveInfo);
                }
            }

            var biFileOpeners = GetBiFileOpeners(env, biIds);
            fileOpeners = new FileOpenerIndex(streamingOpener, biFileOpeners);
            dedupIndex = env.VolumeMounter.MountDedupIndex(context.CvdAccesses.Info.Volume);
            
            return new DownloadRequest(env, context, requestId, imageInfo.ImageType, imageInfo.ImageIdentifier.Version);
        }
        
        private bool RequestForCurrentVersion(ImageInfo imageInfo)
        {
            return imageInfo.ImageIdentifier.Version == context.CvdAccesses.Info.MachineVersion;
        }

        private DownloadRequest CreateDriverDownloadRequest(ImageInfo imageInfo, string usmtLogicalId)
        {
            // Drivers and tools come from the service-files volume. Paths are rooted at
            // "ServiceFiles\", and the USMT logical id is passed through to the opener.
            Volume driversVolume = env.ServerCommonEnvironment.ServiceFilesVolume;
            IFileSystem driversFileSystem = env.VolumeMounter.MountDedupFileSystem(driversVolume);
            IFileOpener driversFileOpener = new DriverAndUsmtFileOpener(
                new MountedFileOpener(driversFileSystem, @"ServiceFiles\"),
                imageInfo.ImageRoot, usmtLogicalId);

            fileOpeners = new SingleEntryFileOpenerIndex(driversFileOpener);
            dedupIndex = env.VolumeMounter.MountDedupIndex(driversVolume);
            return new DownloadRequest(env, context, requestId, imageInfo.ImageType, imageInfo.ImageIdentifier.Version);
        }

        private DownloadRequest CreateMachineDownloadRequest(ImageType imageType, IDVersionIdentifier imageIdentifier)
        {
            fileOpeners = CreateMachineDownloadFileOpenerIndex(env, context);
            dedupIndex = env.VolumeMounter.MountDedupIndex(context.CvdAccesses.Info.Volume);
            return new DownloadRequest(env, context, requestId, imageType, imageIdentifier.Version);
        }

        /// <summary>
        /// Public and static so the same opener layout can be built outside a DownloadManager
        /// instance: the layered machine opener plus one opener per BI.
        /// </summary>
        public static FileOpenerIndex CreateMachineDownloadFileOpenerIndex(IServerEnvironment env, IServerConnector context)
        {
            IFileOpener machineFileOpener = context.CvdAccesses.MachineFileSystem.GetLayeredFileOpener();
            IList<ImageIdentifier> biIds = MountingUtils.GetBiImageIdentifiers(env.ServerCommonEnvironment, env.CvdUtils, context.CvdAccesses);
            IDictionary<int, IFileOpener> biFileOpeners = GetBiFileOpeners(env, biIds);
            return new FileOpenerIndex(machineFileOpener, biFileOpeners);
        }

        private static IDictionary<int, IFileOpener> GetBiFileOpeners(IServerEnvironment env, IEnumerable<ImageIdentifier> biImageIdentifiers)
        {
            IDictionary<int, IFileOpener> biFileOpeners = new Dictionary<int, IFileOpener>();

            IBiLocator biLocator = env.ServerCommonEnvironment.GetBiLocator();

            foreach (ImageIdentifier biId in biImageIdentifiers)
            {
                // Keyed by the BI's Guid; if two ids share a Guid, the later one overwrites the
                // earlier.
                biFileOpeners[biId.Guid] = MountingUtils.MountBiFileSystem(env.VolumeMounter, biLocator, biId);
            }

            return biFileOpeners;
        }

        private void PrepareRequestForDataTransfer(long filesCurrent, long filesTotal, long filesDownload, long bytesCurrent, long bytesTotal, long bytesDownload)
        {
            IStreamingManifest manifest = downloadRequest.TransferManifest;

            // calc request values according to manifest values, received from client
            downloadRequest.TotalBatchFiles = filesTotal;
            downloadRequest.BatchFilesEnd = filesCurrent + manifest.TotalDataCount;
            downloadRequest.TotalFiles = filesDownload;
            downloadRequest.PostDedupFiles = manifest.TotalDataCount;

            downloadRequest.TotalBatchBytes = bytesTotal;
            downloadRequest.BatchBytesEnd = bytesCurrent + (long)manifest.TotalFileSize;
            downloadRequest.TotalBytes = bytesDownload;
            downloadRequest.PostDedupBytes = (long)manifest.TotalFileSize;

            logger.InfoFormat("Initializing download, ready for file data transmission " +
                              "(file progress: {0}/{1}, data progress: {2}/{3})",
                              filesCurrent, filesTotal, bytesCurrent, bytesTotal);

            var supplier = CreateSupplier();
            // This replaces the prepare-phase handler, so data from this point on is handled by
            // the transfer supplier.
            downloadRequest.DataHandler = new DataHandler(supplier, env.CreateExecutionController(), bufferSigMismatches: true);
            streamSupplier = supplier;
        }

        private MultiFileSupplier CreateSupplier()
        {
            // Creating the completion handler here switches Terminate from sending a prepare
            // response to calling Finish on this handler.
            completionHandler = new DownloadCompletion(env, context, downloadRequest);

            ISupplierQueue queue = InitSupplierQueue();
            return new ServerMultiSupplier(queue, fileOpeners, dedupIndex,
                                            env.ServerCommonEnvironment.MetaDataCache,
                                            completionHandler.OnComplete,
                                            completionHandler.OnItemComplete,
                                            env.ServerCommonEnvironment.NetEnvironment,
                                            false, env,
                                            context.CvdAccesses.Info,
                                            new OptimizationOptions(context.ConfigEnvironmentSupplier));
        }

        private ISupplierQueue InitSupplierQueue()
        {
            // Only MachineStreaming gets a queue that can be boosted. All other types follow the
            // manifest's own priorities, and AddPriorityFile has no effect on them.
            if (!IsMachineStreamingType(downloadRequest.ImageType))
            {
                // Non-streaming types take their order from the manifest's priorities; Init runs
                // before the queue is handed to the supplier.
                var manifestSupplierQueue = new PriorityManifestSupplierQueue(downloadRequest.TransferManifest);
                manifestSupplierQueue.Init();
                return manifestSupplierQueue;
            }
            
            // The streaming queue walks the manifest's enumerator and is kept as the booster that
            // AddPriorityFile uses.
            var prioritySupplierQueue = new PrioritySupplierQueue(downloadRequest.TransferManifest.GetEnumerator());
            prioritySupplierQueue.Init();
            priorityBooster = prioritySupplierQueue;
            return prioritySupplierQueue;
        }

        /// <summary>
        /// Returns the first archive whose version equals the requested one, or null if none
        /// matches; the FileRestore path turns null into an ArchiveNoLongerAvailable error.
        /// </summary>
        public static ArchiveInfo GetArchiveId(IServerConnector context, ImageVersion imageVersion)
        {
            IList<ArchiveInfo> archives = context.CvdAccesses.MachineFileSystem.GetArchivedVersions();

            foreach (ArchiveInfo archiveInfo in archives)
            {
                if (imageVersion.Equals(archiveInfo.Version))
                {
                    return archiveInfo;
                }
            }
            return null;
        }
    }
}
