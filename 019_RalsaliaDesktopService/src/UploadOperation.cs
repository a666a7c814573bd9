/*
 * Runs one upload cycle and reacts to its result. StartUpload, StartDayZeroUpload and
 * StartOldServerCvdUpload cancel any running transfer and adjust the container's CVD state, then
 * run StartUploadChanges through T.Self.Call. StartUploadChanges moves the marquee through its
 * initializing and upload states and picks a full or normal upload. It has the strategy compute
 * the manifest and upload the CVD objects, then hands the manifest to the agent with
 * OnUploadCompleted as the callback. OnUploadCompleted drops calls that arrive outside the
 * uploading states, records the new version on success, and queues FinishUpload. FinishUpload
 * routes the error to the success, retry, cancel or generic handler. ResumeUpload re-enters at the
 * upload stage without recomputing the manifest.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Ralsalia.Agent;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public class UploadOperation : IUploadOperation
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof(UploadOperation));
        private IDesktopService desktopService;
        private ISteadyState steady;
        private IContainer container;
        /// <summary>
        /// Shared desktop status: state, progress token, upload type, the upload-now flag and the
        /// tick times used to choose full uploads.
        /// </summary>
        private IMarquee marquee;
        private IThrottler throttler;
        private Tee.IConnecteur connecteur;

        public UploadOperation(IDesktopService desktopService, ISteadyState steady, IContainer container)
        {
            this.desktopService = desktopService;
            this.steady = steady;
            this.container = container;
            marquee = T.Self.GetMarquee();
            throttler = T.Self.GetThrottler();
            connecteur = T.Self.GetConnecteur();
        }

        public void StartUpload()
        {
            // An upload-now request sets LastFullUploadTicks to 0, so ShouldPerformFullUpload sees
            // 0 + interval < now and picks Full for any interval shorter than the time since tick
            // 0. Throttling is also disabled for this upload.
            if (T.Self.GetMarquee().UploadNowRequested)
            {
                logger.DebugFormat("Upload now requested, not throttling and doing a full upload.");
                T.Self.GetMarquee().LastFullUploadTicks = 0;
                T.Self.GetThrottler().Disable();
            }

            steady.CancelTransfer();
            // The current base image is dropped only when a commit is pending and the container
            // also reports that the new base image should be forgotten.
            if (container.ShouldCommit && container.ShouldForgetNewBi())
            {
                container.ForgetCurrentBaseImage();
            }
    		T.Self.Call(StartUploadChanges);
        }

		public void StartDayZeroUpload()
		{
            steady.CancelTransfer();
			// A day-zero start clears the PVD state and saves the server CVD as the local PVD
			// before taking the shared upload path.
			container.CleanPvdState();
			container.SaveAsLocalPvd(container.ServerCvd);
			T.Self.Call(StartUploadChanges);
		}

        public void StartOldServerCvdUpload()
        {
            logger.InfoFormat("Old server machine version, starting upload.");
            T.Self.GetEventLogger().Log(EventLogEntryType.Warning,
                EventCodes.MajorCode.OLD_SERVER_MACHINE_VERSION,
                EventCodes.MinorCode.NONE, "");

            steady.CancelTransfer();
            // Keeps a clone of the server CVD as RestoredServerCvd; HandleSuccessfulUpload sets it
            // back to null.
            container.RestoredServerCvd = container.ServerCvd.Clone();
    		T.Self.Call(StartUploadChanges);
        }

        public void OnUploadCompleted(ServerError errorCode, ImageVersion imageVersion)
        {
            // Anything other than UploadChanges or EmptyUpload counts as not uploading; such a
            // callback is logged with the error and state, then ignored.
            if (NotInUploadingState())
            {
                logger.WarnFormat("OnUploadCompleted called while not in uploading state. Doing nothing. Error: {0}; state: {1}", errorCode, marquee.State);
                return;
            }

            LogBook.LogMajorInfo("OnUploadCompleted {0}", errorCode);

            // The version stamp is written right away, before FinishUpload is queued; everything
            // else about finishing runs later as an action on the desktop service.
            if (errorCode.IsSuccess)
            {
                FinishThreePhaseCommit(imageVersion);
            }
            desktopService.EnqueueAction(() => FinishUpload(errorCode));
        }

        private bool NotInUploadingState()
        {
            return marquee.State != DesktopState.UploadChanges && marquee.State != DesktopState.EmptyUpload;
        }

        public void FinishUpload(ServerError errorCode)
        {
            // Checks run in this order: success (which includes partial success), retryable
            // errors, the four cancel codes, and finally T.Self.HandleUploadError for the rest.
            if (errorCode.IsSuccess)
            {
                HandleSuccessfulUpload(errorCode);
                return;
            }

            if (errorCode.RetryableUploadError)
            {
                HandleRetryableUpload(errorCode);
                return;
            }

            if (ShouldCancelUpload(errorCode))
            {
                CancelUpload(errorCode);
                return;
            }

            T.Self.HandleUploadError(errorCode);
        }

        private void FinishThreePhaseCommit(ImageVersion imageVersion)
        {
            // Stamps both the server and the local CVD with the version from the server, copies
            // the server PvdId into the local CVD, and then persists the local PVD.
            container.ServerCvd.MachineVersion = imageVersion;
            container.LocalCvd.MachineVersion = imageVersion;
            container.LocalCvd.PvdId = container.ServerCvd.PvdId;

            container.SaveLocalPvd();
        }

        private void HandleSuccessfulUpload(ServerError error)
        {
            if (error.ErrorCode == ServerError.Code.UploadPartiallySucceededError)
            {
                // The cast assumes this code always arrives as an UploadPartiallySucceededError.
                // Its failures fix the next server manifest and are reported as a warning event.
                var partiallySucceededError = (UploadPartiallySucceededError) error;
                T.Self.GetUploadManifestMolder().FixNextServerManifest(partiallySucceededError.Failures);
                ReportPartialSuccess(partiallySucceededError.Failures);
            }

            marquee.UploadNowRequested = false;
            logger.InfoFormat("FinishUpload");
            container.FinishUpload();

            // Must run before CurrentUploadType is reset to None below, because SaveUploadTimes
            // reads it to decide whether LastFullUploadTicks advances.
            SaveUploadTimes();

            steady.ReleaseSnapshotObjects();

            marquee.CurrentUploadType = UploadType.None;
            ChangeState(DesktopState.Idle);

            T.Self.AllowSystemSleep();
            
            container.RestoredServerCvd = null;
            container.CleanCommitFlags();
            // The teardown ends by clearing the restored CVD and the commit flags, and only then
            // queues a new connect.
            connecteur.EnqueueConnect();
        }

        private void ReportPartialSuccess(IList<UploadPartiallySucceededInfo> failures)
        {
            string failuresDescription = "";
            // Builds one line per failure as path, then the IO error in parentheses, then a
            // newline. For example, a.pst with 32 and b.doc with 5 give "a.pst (32)\nb.doc (5)\n".
            // The text goes into the format of desktop message 11004; no failures give an empty
            // string.
            foreach (UploadPartiallySucceededInfo failure in failures)
            {
                failuresDescription += string.Format("{0} ({1})\n", failure.FilePath, failure.IoErrorCode);
            }
            string message = string.Format(Ralsalia.Common.Resources.EventCode.GetDesktopMessage(11004), failuresDescription); 
            T.Self.GetEventLogger().Log(EventLogEntryType.Warning, EventCodes.MajorCode.MULTIPLE_FILE_ERRORS, EventCodes.MinorCode.NONE, message);
        }

        private void SaveUploadTimes()
        {
            marquee.LastUploadTicks = T.Self.UtcNow().Ticks;
            marquee.LastUploadSnapshotTicks = T.Self.CreateUploadOperationStrategy().GetLastUploadSnapshotTicks();
            logger.TraceFormat("SaveUploadTimes: LastUploadTicks = {0} LastUploadSnapshotTicks = {1}", marquee.LastUploadTicks, marquee.LastUploadSnapshotTicks);
            // LastFullUploadTicks advances only after a Full upload. ShouldPerformFullUpload
            // measures the next full-upload deadline from it.
            if (marquee.CurrentUploadType == UploadType.Full)
            {
                marquee.LastFullUploadTicks = marquee.LastUploadTicks;
                logger.TraceFormat("SaveUploadTimes: LastFullUploadTicks = {0}", marquee.LastFullUploadTicks);
            }
        }

        public void ResumeUpload()
        {
            logger.Info("ResumeUpload");
            // A resume molds the local manifest for resume instead of recalculating it, and it
            // skips container characteristics, upload-type selection and the refresh check.
            T.Self.GetLocalManifestMolder().MoldForResume();

    		Tee.IUploadOperationStrategy strategy = T.Self.CreateUploadOperationStrategy();

            throttler.NotifyUploadingState();
            T.Self.PreventSystemSleep("preventSleepOnUpload");
            ChangeStateWithManualProgress(strategy.UploadState);
            PreventSystemSleepOnUpload();

            strategy.UploadCvdObjects();
            InjectStartUpload();
            StartAgentUpload();
        }

        private static bool ShouldCancelUpload(ServerError errorCode)
        {
            // These four codes cancel the upload rather than retrying it or passing it to the
            // generic upload-error handler.
            switch (errorCode.ErrorCode)
            {
                case ServerError.Code.UploadCorrupt:
                case ServerError.Code.UploadTooLarge:
                case ServerError.Code.UploadFilesQuotaExceeded:
                case ServerError.Code.UploadDirectoryTooLarge:
                    return true;
                default:
                    return false;
            }
        }

        private void CancelUpload(ServerError errorCode)
        {
            switch (errorCode.ErrorCode)
            {
                // Only UploadTooLarge also forgets the current base image and logs
                // FORGET_BASEIMAGE before cancelling and reconnecting.
                case ServerError.Code.UploadTooLarge:
                    container.ForgetCurrentBaseImage();
                    T.Self.GetEventLogger().Log(EventLogEntryType.Information, EventCodes.MajorCode.FORGET_BASEIMAGE, EventCodes.MinorCode.NONE, "");
                    desktopService.CancelTransferAndConnect();
                    break;
                case ServerError.Code.UploadCorrupt:
                case ServerError.Code.UploadDirectoryTooLarge:
                    desktopService.CancelTransferAndConnect();
                    break;
                case ServerError.Code.UploadFilesQuotaExceeded:
                    // A quota error cancels only the local transfer and reconnects after the
                    // policy's UploadChangesIntervalMs, narrowed to int by SafeToInt.
                    steady.CancelTransfer();
                    connecteur.ReconnectAfterInterval(SafeToInt(container.Policy.Configuration.UploadChangesIntervalMs));
                    break;
            }
        }

        private int SafeToInt(long l)
        {
            // Values above int.MaxValue are clamped with a warning; for example, 3,000,000,000
            // becomes 2,147,483,647. Other values are cast directly.
            if (l > int.MaxValue)
            {
                logger.WarnFormat("Truncing {0} to int.MaxValue", l);
                return int.MaxValue;
            }
            return (int) l;
        }

        private void HandleRetryableUpload(ServerError errorCode)
        {
            // A retryable code not listed here matches no case, so nothing is paused or
            // reconnected for it.
            switch (errorCode.ErrorCode)
            {
                case ServerError.Code.DatabaseError:
                case ServerError.Code.TransferredAlready:
                    // These two codes pause and reconnect with no interval argument; the next two
                    // groups wait serverFailureRetryIntervalMs.
                    desktopService.PauseTransferAndConnect();
                    break;
                case ServerError.Code.DatabaseLock:
                case ServerError.Code.CompletedAlready:
                case ServerError.Code.FailedToApplyChanges:
                    desktopService.PauseTransferAndConnect(Interval("serverFailureRetryIntervalMs"));
                    break;
                case ServerError.Code.ServerInternalError:
                    // Only a server internal error also flags on the marquee that the server
                    // throttled this client.
                    T.Self.GetMarquee().WasThrottledByServer = true;
                    desktopService.PauseTransferAndConnect(Interval("serverFailureRetryIntervalMs"));
                    break;
            }
        }

        private int Interval(string keyName)
        {
            return T.Self.GetConfiguration().GetConfigInt(keyName);
        }

        public void StartUploadChanges()
        {
    		Tee.IUploadOperationStrategy strategy = T.Self.CreateUploadOperationStrategy();
            // The state changes first, so the marquee shows initializing with a fresh manual
            // progress token before any preparation work begins.
            ChangeStateWithManualProgress(strategy.InitializingUploadState);
            throttler.NotifyUploadingState();
            PrepareUpload();
            UpdateContainerCharacteristics();
            SelectUploadType();
            // Called at stage boundaries; it only writes ByteCount = 1 onto the marquee's current
            // progress token.
            CheckForCancel();
            // For forced uploads, records the server CVD and its machine manifest uid on the
            // marquee before the manifest is calculated.
            RememberLastServerCvdParams();

            strategy.CalculateUploadManifest();
            // The upload type is saved through the VSS solidifier only after the manifest has been
            // computed.
            CommitUploadType();

            ChangeStateWithManualProgress(strategy.UploadState);
            CheckForCancel();

            strategy.UploadCvdObjects();

            // If the container needs a fresh CVD after the CVD objects are uploaded, the agent
            // upload is not started; the transfer is paused and reconnected instead.
            if (ShouldRefreshCvd())
            {
                logger.Debug("Need to refresh CVD, canceling transfer...");
                desktopService.PauseTransferAndConnect();
                return;
            }

            InjectStartUpload();
            StartAgentUpload();
        }

        private void CommitUploadType()
        {
            T.Self.GetPersistentVssSolidifier().SaveUploadTypeIfNeeded();
        }

        private void RememberLastServerCvdParams()
        {
            if (container.NeedForceUpload())
            {
                marquee.LastServerCvdInfoForForceUpload = container.ServerCvd;
                marquee.LastServerManifestSignatureForForceUpload = container.Gofer.GetMachineManifestUid(container.ServerCvd.MachineVersion);
            }
        }

        private bool ShouldRefreshCvd()
        {
            return (container.ShouldRefreshCvd);
        }

        public void ChangeStateWithManualProgress(DesktopState state)
        {
            logger.InfoFormat("ChangeStateWithManual {0}", state);
            // Each such state change installs a new manual progress token from T.Self, replacing
            // the previous one.
            T.Self.GetMarquee().Update(state, T.Self.CreateManualProgressToken());
        }

        private void PrepareUpload()
        {
            PreventSystemSleepOnUpload();
            T.Self.GetInjector().OnPrepareUpload(container.ServerCvd.Reference);
        }

        private void PreventSystemSleepOnUpload()
        {
            // Reference-machine uploads use a separate configuration key for sleep prevention.
            T.Self.PreventSystemSleep(container.ServerCvd.Reference
                                          ? "preventSleepOnRefMachineUpload"
                                          : "preventSleepOnUpload");
        }

        private void InjectStartUpload()
        {
            bool captureInProgress = container.CaptureInProgress();
            T.Self.GetInjector().OnStartUpload(container.ServerCvd.Reference,
                                                              captureInProgress);
        }

        private bool IsCommittingUpload()
        {
            // The value passed to agent.Upload as the commit flag: true when a commit is pending
            // or a forced upload is needed.
            return container.ShouldCommit || container.NeedForceUpload();
        }

        private void StartAgentUpload()
        {
            var catalog = T.Self.GetManifestCatalog();
            T.Self.LogAgentManifest(catalog.UploadManifest, "AgentUpload");
            bool committingUpload = IsCommittingUpload();
            logger.InfoFormat("Calling agent.Upload: ActualBaseImageIdentifier = {0}, MachineVersion = {1}, ShouldCommitBaseImage = {2}, ShouldCommitRestore = {3}, ShouldCommitDriverLibrary = {4}, ShouldCommit = {5}, IsCommittingUpload = {6}",
                container.LocalCvd.ActualBaseImageIdentifier, container.LocalCvd.MachineVersion, container.ShouldCommitBaseImage, container.ShouldCommitRestore, container.ShouldCommitDriverLibrary, container.ShouldCommit, committingUpload);
            IFileOpener opener = SelectOpenerForUpload();
            // OnUploadCompleted is passed as the completion callback. The returned token replaces
            // the marquee's token while keeping the current state.
            IProgressToken progressToken = T.Self.GetAgent().Upload(catalog.UploadManifest,
                                                                    opener, container.CurrentEndPointImageInfo,
                                                                    OnUploadCompleted, committingUpload);
            SetProgressToken(progressToken);
        }

        private IFileOpener SelectOpenerForUpload()
        {
            var opener = T.Self.CreateVssFileSystem();
            // Wraps the VSS file system with PST support only when the intraPstDedup configuration
            // flag is true.
            return T.Self.GetConfiguration().GetConfigBool("intraPstDedup") 
                ? T.Self.CreateFileOpenerWithPstSupport(opener) : opener;
        }

        private void SetProgressToken(IProgressToken token)
        {
            marquee.Update(marquee.State, token);
        }

        public void ChangeState(DesktopState state)
        {
            logger.InfoFormat("ChangeState {0}", state);
            // A plain state change clears the progress token by passing null.
            marquee.Update(state, null);
        }

        private void UpdateContainerCharacteristics()
        {
            ContainerCharacteristics characteristics = container.CharacteristicsFetcher.FetchCharacteristics();
            T.Self.GetAgent().UpdateContainerCharacteristics(characteristics);
        }

        private void SelectUploadType()
        {
            marquee.CurrentUploadType = ShouldPerformFullUpload() ? UploadType.Full : UploadType.Normal;
            LogBook.LogMajorInfo("StartUploadChanges upload type: {0}", marquee.CurrentUploadType);
        }

        private void CheckForCancel()
        {
            marquee.ProgressToken.ByteCount = 1;
        }

        private bool ShouldPerformFullUpload()
        {
            var nowTicks = T.Self.UtcNow().Ticks;
            logger.TraceFormat("ShouldPerformFullUpload: LastFullUploadTicks = {0}, nowTicks = {1}, FullUploadChangesIntervalSeconds = {2}, FullUploadIntervalTicks = {3}", 
                marquee.LastFullUploadTicks, nowTicks, container.Policy.Configuration.FullUploadChangesIntervalSeconds, FullUploadIntervalTicks());
            // The comparison is strict. With a 3,600 s policy the interval is 36,000,000,000
            // ticks, so Full is chosen only once now exceeds LastFullUploadTicks plus that amount.
            return ((marquee.LastFullUploadTicks + FullUploadIntervalTicks()) < nowTicks);
        }

        private long FullUploadIntervalTicks()
        {
            var uploadInterval = container.Policy.Configuration.FullUploadChangesIntervalSeconds;
            // Seconds times 1,000 times 10,000 gives 10,000,000 ticks per second; the 1000L
            // literal makes the product long before it can overflow int.
            return uploadInterval * 1000L * 10000L; //Milliseconds in 100-Nanosecond
        }
    }
}
