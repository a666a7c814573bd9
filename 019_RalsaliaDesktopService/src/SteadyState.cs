/*
 * Drives the service's transfer lifecycle around the agent: starting a batch prefetch, pausing,
 * cancelling, aborting and releasing snapshot resources, with the desktop state and progress token
 * kept in the marquee. A batch prefetch first resets per-batch helpers, then pauses instead if the
 * container asks for a CVD refresh. Otherwise it builds one download package per prefetch image in
 * the catalog, each with its own staging area and skeleton file creator, and hands the list to the
 * agent along with a local store backed by the VSS snapshot when volumes exist. Cancelling runs
 * the common cleanup, then the subscribed handlers, and finally returns to Idle; Abort instead
 * stops each component in turn with the graceful flag.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Agent;
using Ralsalia.Common;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Desktop.Tee;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public class SteadyState : ISteadyState
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof(SteadyState));
        private readonly IStenographer stenographer = T.Self.CreateStenographer();
        private readonly IManifestCatalog catalog;
        private readonly ILocalManifestMolder localMolder;
        private readonly IVssSnapshot vssSnapshot = T.Self.GetVssSnapshot();
        private readonly IThrottler throttler = T.Self.GetThrottler();
        private readonly IContainer container = T.Self.GetContainer();
        private readonly IMarquee marquee = T.Self.GetMarquee();
        private readonly IRegistryPrep registryPrep = T.Self.GetRegistryPrep();
        /// <summary>
        /// Handlers added through SubscribeForCancelTransferEvent; they are raised only from
        /// CancelTransfer, not from CommonCancelTransfer.
        /// </summary>
        private event EventHandler OperationSpecificCancelTransfer;

        /// <summary>
        /// The catalog and local molder are fetched here, the other collaborators in field
        /// initializers; all are held for the object's lifetime.
        /// </summary>
        public SteadyState()
        {
            catalog = T.Self.GetManifestCatalog();
            localMolder = T.Self.GetLocalManifestMolder();
        }

        public void SubscribeForCancelTransferEvent(EventHandler subscribingFunction)
        {
            OperationSpecificCancelTransfer += subscribingFunction;
        }

        /// <summary>
        /// Stops registry prep and moves to Idle but, unlike CancelTransfer, neither cancels the
        /// progress token nor releases snapshot objects.
        /// </summary>
        public void PauseTransfer()
        {
            logger.InfoFormat("PauseTransfer -- previous state {0}", marquee.State);
            GracefullyAbortRegistryPrep();
            ChangeState(DesktopState.Idle);
        }

        public void EnableSleepAndThrottler()
        {
            T.Self.AllowSystemSleep();
            throttler.NotifyTransferEndedAndEnable();
        }

        /// <summary>
        /// Only the VSS shutdown is guarded, so an exception from any other step skips the
        /// components after it.
        /// </summary>
        public void Abort(bool graceful)
        {
            logger.InfoFormat("Abort -- graceful: {0}", graceful);
            registryPrep.Abort(graceful);
            SafeAbortVss();
            localMolder.Abort(graceful);
            AbortStreamWorker(graceful);
            stenographer.Abort(graceful);
            AbortMotionDetector(graceful);
        }

        /// <summary>
        /// Failures are logged as warnings and swallowed so Abort goes on to the local molder.
        /// </summary>
        private void SafeAbortVss()
        {
            try
            {
                vssSnapshot.Shutdown();
            }
            catch(Exception e)
            {
                logger.WarnFormat("Exception while releasing vss snapshot: {0}", e);
            }
        }

        /// <summary>
        /// Common cleanup runs before the handlers, so they see the marquee fields already reset,
        /// and the Idle state is set last.
        /// </summary>
        public void CancelTransfer(CancelSource source = CancelSource.SnoozeUserAction)
        {
            logger.InfoFormat("Cancel -- previous state {0}", marquee.State);
            CommonCancelTransfer(source);
            RunOperationSpecificCancelTransfer();
            ChangeState(DesktopState.Idle);
        }

        private void RunOperationSpecificCancelTransfer()
        {
            // The event is null when nothing has subscribed; handlers get a null sender and null
            // args.
            if (OperationSpecificCancelTransfer != null)
                OperationSpecificCancelTransfer(null, null);
        }

        /// <summary>
        /// Public so this cleanup can run without firing the handlers or changing state. Resetting
        /// VerifyingDownload matters for the next batch, because while it is true AddToDownloadList
        /// skips trimming and FixImageType maps BI to BIVerification.
        /// </summary>
        public void CommonCancelTransfer(CancelSource source = CancelSource.SnoozeUserAction)
        {
            CancelAgentTransfer(source);
            throttler.NotifyTransferEndedAndEnable();
            GracefullyAbortRegistryPrep();
            ReleaseSnapshotObjects();
            marquee.CurrentUploadType = UploadType.None;
            marquee.CurrentDownloadCvdInfo = null;
            marquee.VerifyingDownload = false;
            marquee.RecordingLayer = false;
            marquee.LastServerCvdInfoForForceUpload = null;
            marquee.LastServerManifestSignatureForForceUpload = Signature.EmptySignature;
        }

        private void CancelAgentTransfer(CancelSource source = CancelSource.SnoozeUserAction)
        {
            // Without a progress token there is nothing to cancel, so this returns quietly.
            if (marquee.ProgressToken == null)
                return;
            logger.DebugFormat("Calling CancelTransfer on progress token {0}", marquee.ProgressToken);
            marquee.ProgressToken.CancelTransfer(source);
        }

        private void GracefullyAbortRegistryPrep()
        {
            registryPrep.Abort(true);
        }

        /// <summary>
        /// InitBatchPrefetch runs even when the refresh check then pauses, so per-batch state is
        /// reset in both cases; on that early return the callback is never handed to the agent.
        /// </summary>
        public void StartBatchPrefetch(bool urgent, Action<ServerError> callback)
        {
            InitBatchPrefetch();
            if (container.ShouldRefreshCvd)
            {
                logger.Debug("Need to refresh CVD, canceling transfer...");
                PauseTransfer();
                return;
            }
            SendDownloadBatchToAgentAndUpdateProgress(urgent, callback);
        }

        /// <summary>
        /// The token returned by BatchDownload is stored with the current state, which is how
        /// CancelAgentTransfer reaches it later.
        /// </summary>
        private void SendDownloadBatchToAgentAndUpdateProgress(bool urgent, Action<ServerError> callback)
        {
            var downloadList = new List<DownloadParametersPackage>();
            foreach (var prefetchImageInfo in catalog.PrefetchImages)
            {
                AddToDownloadList(downloadList, prefetchImageInfo, urgent);
            }
            IProgressToken progressToken = Agent().BatchDownload(downloadList, CreateVssBasedLocalStore(), callback);
            SetProgressToken(progressToken);
        }

        /// <summary>
        /// Resets the file coronation, metadata disseminator and offline file map before a new
        /// batch, and clears the stored layer warmup values.
        /// </summary>
        private static void InitBatchPrefetch()
        {
            T.Self.CreateDataDirAreas();
            T.Self.ResetScratchPad();
            T.Self.GetFileCoronation().Reset();
            T.Self.GetMetaDataDisseminator().Reset();
            T.Self.GetOfflineFileMap().Reset();
            ResetStoredLayersWarmup();    
        }

        private void AddToDownloadList(IList<DownloadParametersPackage> downloadList, ImageInfo prefetchImageInfo, bool urgent)
        {
            // During verification the download areas are not trimmed against the delta manifest.
            if (!marquee.VerifyingDownload)
                T.Self.TrimDownloadAreas(catalog.DeltaManifest, T.Self.CreateSkeletonPathTranslator(prefetchImageInfo), false);
            
            var manifest = catalog.GetPrefetchManifest(prefetchImageInfo);
            DownloadParametersPackage parameters = CreateDownloadParametersPackage(prefetchImageInfo, manifest, urgent);
            downloadList.Add(parameters);
        }

        /// <summary>
        /// BI becomes BIVerification while verifying, or the deploy operation's download image type
        /// while provisioning; verification is checked first, so it wins if both hold. Other types
        /// pass through unchanged.
        /// </summary>
        private ImageType FixImageType(ImageType original)
        {
            if (marquee.VerifyingDownload && original == ImageType.BI)
                return ImageType.BIVerification;

            if (marquee.State == DesktopState.Provisioning && original == ImageType.BI)
                return container.DeployImageOperationParams.DownloadImageType;

            return original;
        }

        /// <summary>
        /// The prefetch manifest is fetched again and converted for the staging area and file
        /// creator, while the unconverted manifest passed in goes into the package. The adjusted
        /// type is set on the shallow clone rather than on the catalog's image info, and every
        /// completed item is routed to the staging area's OnDownloadPrefetchItemComplete.
        /// </summary>
        private DownloadParametersPackage CreateDownloadParametersPackage(ImageInfo prefetchImageInfo, IStreamingManifest manifest, bool urgent)
        {
            IManifest prefetchManifest = T.Self.ConvertManifest(catalog.GetPrefetchManifest(prefetchImageInfo));

            IStagingDownloadArea stagingArea = CreateStagingDownloadArea(prefetchImageInfo, prefetchManifest);
            ISkeletonFileCreator skeletonFileCreator = CreateSkeletonFileCreator(prefetchImageInfo, prefetchManifest);
            T.Self.LogAgentManifest(manifest, string.Format("AgentBatchDownload_{0}", prefetchImageInfo.AsPath()));
            var imageType = FixImageType(prefetchImageInfo.ImageType);
            var pkgImageInfo = prefetchImageInfo.ShallowClone();
            pkgImageInfo.ImageType = imageType;

            DownloadParametersPackage package = new DownloadParametersPackage()
            {
                Manifest = manifest,
                FileCreator = skeletonFileCreator,
                StagingArea = stagingArea,
                ImageInfo = pkgImageInfo,
                Urgent = urgent,
                DownloadCompletionCallback = null,
                ItemCallback = new Action<string>(stagingArea.OnDownloadPrefetchItemComplete)
            };
            return package;
        }

        /// <summary>
        /// Uses the restore ingredients' certificate bundle map when restore ingredients exist,
        /// otherwise a freshly constructed CertificateBundleMap. The staging area always gets the
        /// NoInPlace creator and dissemination turned on.
        /// </summary>
        private IStagingDownloadArea CreateStagingDownloadArea(ImageInfo imageInfo, IManifest prefetchManifest)
        {
            ICertificateStore certificateStore = new CertificateBundleMap();
            if (catalog.RestoreIngredients != null)
                certificateStore = catalog.RestoreIngredients.CertificateBundleMap;
            return T.Self.CreateStagingDownloadArea(CreateSkeletonFileCreatorNoInPlace(imageInfo, prefetchManifest), true, imageInfo, prefetchManifest, catalog.StreamingManifest, certificateStore);
        }

        /// <summary>
        /// Provisioning and Migration both get the creator built with the flag false; every other
        /// state gets the flag true.
        /// </summary>
        private ISkeletonFileCreator CreateSkeletonFileCreator(ImageInfo prefetchImageInfo, IManifest prefetchManifest)
        {
            if (marquee.State == DesktopState.Provisioning)
                return CreateSkeletonFileCreatorForMigration(prefetchImageInfo, prefetchManifest);

            if (marquee.State == DesktopState.Migration)
                return CreateSkeletonFileCreatorNoInPlace(prefetchImageInfo, prefetchManifest);

            return T.Self.CreateSkeletonFileCreator(T.Self.CreateSkeletonPathTranslator(prefetchImageInfo), ThrottlingOptions.Throttle, 
                                                    new FileSystemId(prefetchImageInfo), true, prefetchManifest, T.Self.GetFutureSystem().MachineSid);
        }

        private static ISkeletonFileCreator CreateSkeletonFileCreatorNoInPlace(ImageInfo prefetchImageInfo, IManifest prefetchManifest)
        {
            return T.Self.CreateSkeletonFileCreator(T.Self.CreateSkeletonPathTranslator(prefetchImageInfo), ThrottlingOptions.Throttle,
                                                    new FileSystemId(prefetchImageInfo), false, prefetchManifest, T.Self.GetFutureSystem().MachineSid);
        }

        private ISkeletonFileCreator CreateSkeletonFileCreatorForMigration(ImageInfo prefetchImageInfo, IManifest prefetchManifest)
        {
            return CreateSkeletonFileCreatorNoInPlace(prefetchImageInfo, prefetchManifest);
        }

        /// <summary>
        /// Does nothing when no stream worker exists.
        /// </summary>
        private void AbortStreamWorker(bool graceful)
        {
            IStreamRequestWorker worker = T.Self.GetStreamRequestWorker();
            if (worker != null)
            {
                worker.Abort(graceful);
            }
        }

        private static void AbortMotionDetector(bool graceful)
        {
            T.Self.GetMotionDetector().Abort(graceful);
        }

        /// <summary>
        /// Only the ephemeral directory delete is guarded against exceptions; the snapshot is
        /// released last, after the manifests, persistent ingredients and signature map are
        /// dropped.
        /// </summary>
        public void ReleaseSnapshotObjects()
        {
            FreeLocalIndexIfNotNeeded();
            catalog.FreeManifests();
            T.Self.GetPersistentVssSolidifier().CleanAllPersistentIngredients();
            FreeManifestsInManifestMolders();
            SafeDeleteEphemeralDir();
            T.Self.GetSignatureMap().UnloadSignatureMap();
            vssSnapshot.Release();
        }

        /// <summary>
        /// When the agent does not feed on local files, the cache index is restarted over an empty
        /// local store.
        /// </summary>
        private static void FreeLocalIndexIfNotNeeded()
        {
            if (!T.Self.GetAgent().ShouldBranchReflectorFeedOnLocalFiles)
                T.Self.GetAgentLocalFilesCacheIndexer().InitiateIndexOnCache(T.Self.CreateEmptyLocalStore());
        }

        private void FreeManifestsInManifestMolders()
        {
            T.Self.GetRestoreManifestMolder().FreeManifests();
            T.Self.GetDownloadImageManifestMolder().FreeManifests();
            T.Self.GetLocalManifestMolder().FreeObjects();
        }

        /// <summary>
        /// A failed delete is only logged at debug level and does not stop ReleaseSnapshotObjects.
        /// </summary>
        private void SafeDeleteEphemeralDir()
        {
            try
            {
                T.Self.RecursiveDirectoryDelete(T.Self.GetPathLore().GetPath(SpecialPath.EphemeralPath));
            }
            catch (Exception e)
            {
                logger.DebugFormat("Failed deleting ephemeral directory: {0}", e.Message);
            }
        }

        /// <summary>
        /// Passes a null token to the marquee, whereas SetProgressToken keeps the current state and
        /// supplies a token.
        /// </summary>
        public void ChangeState(DesktopState state)
        {
            logger.InfoFormat("ChangeState {0}", state);
            marquee.Update(state, null);
        }

        /// <summary>
        /// Registry prep is stopped and the snapshot released before VerifyingDownload is set and
        /// the action is invoked through Call.
        /// </summary>
        public void StartVerification(Action action)
        {
            LogBook.LogMajorInfo("Starting verification phase");
            T.Self.GetVerisimilitude().OnStartDownload();
            GracefullyAbortRegistryPrep();
            vssSnapshot.Release();
            marquee.VerifyingDownload = true;
            T.Self.Call(action);
        }

        private void SetProgressToken(IProgressToken token)
        {
            marquee.Update(marquee.State, token);
        }

        public void OnLogin()
        {
            stenographer.OnLogin();
        }

        public IAgent Agent()
        {
            return T.Self.GetAgent();
        }

        /// <summary>
        /// Without snapshot volumes the agent gets an empty local store; otherwise the store
        /// indexes the full local manifest over a no-junction VSS file system built from the same
        /// manifest.
        /// </summary>
        private ILocalStore CreateVssBasedLocalStore()
        {
            if (vssSnapshot.Volumes == null)
            {
                logger.DebugFormat("No VSS snapshot, using empty local store.");
                return T.Self.CreateEmptyLocalStore();
            }
            var noJunctionVssFileSystem = T.Self.CreateNoJunctionVssFileSystem(localMolder.FullLocalManifest);
            return T.Self.CreateIndexedLocalStore(noJunctionVssFileSystem, localMolder.FullLocalManifest);
        }

        /// <summary>
        /// The base layer marker is reset to -1 and the app layers marker to an empty string.
        /// </summary>
        public static void ResetStoredLayersWarmup()
        {
            ResetStoredBaseLayerWarmup();
            ResetStoredAppLayersWarmup();
        }

        private static void ResetStoredBaseLayerWarmup()
        {
            T.Self.GetVolatileConfiguration().SetInt32Value(
                "StoredWarmupBaseLayer", -1);
        }

        private static void ResetStoredAppLayersWarmup()
        {
            T.Self.GetVolatileConfiguration().SetStringValue(
                "StoredWarmupAppLayers", string.Empty);
        }

        /// <summary>
        /// Clears the marquee's pending reboot state first, then notifies the injector, uncommits
        /// through a new pivot drafter and removes the last log capsule.
        /// </summary>
        public void CancelPendingBoot()
        {
            marquee.CancelPendingRebootState();
            T.Self.GetInjector().OnCancelCommit();
            T.Self.CreatePivotDrafter().UnCommit();
            T.Self.RemoveLastLogCapsule();
        }
    }
}
