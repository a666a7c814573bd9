/*
 * Drives a migration through download to restart. MigrationAction cancels any transfer, prepares
 * provisioning when needed, then molds the migration manifest, sets the marquee to Migration and
 * starts a batch prefetch whose completion callback is OnDownloadMigrationComplete. That callback
 * records the result on the marquee and either pauses and reconnects, passes the error on for
 * handling, or enqueues FinishMigration or FinishMigrationWarmup on the desktop service.
 * FinishMigration applies the delta, marks Migration as the pending-boot commit and requests a
 * restart, while the warmup path marks layers warmed and reconnects instead.
 */
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;
using Ralsalia.Common.Logger;

namespace Ralsalia.Desktop.Service
{
    public class MigrationOperation : IMigrationOperation
    {
        private readonly IDesktopService desktopService;
        private readonly ISteadyState steady;
        private readonly IContainer container;
        private readonly IMarquee marquee;
        private readonly ILogger logger = LogFactory.GetLogger(typeof(MigrationOperation));

        public MigrationOperation(IDesktopService desktopService, ISteadyState steady, IContainer container)
        {
            this.desktopService = desktopService;
            this.steady = steady;
            this.container = container;
            marquee = T.Self.GetMarquee();
        }

        public void MigrationAction()
        {
            // Any running transfer is cancelled before provisioning state is cleared and a new
            // prefetch starts.
            steady.CancelTransfer(CancelSource.Undefined);
            
            if (ContainerLore.NeedsProvisioning(container))
            {
                // Provisioning clears the local state, copies the server's policy identifier to
                // the local side, disables throttling and prepares the environment for download.
                container.CleanPvdState();
                container.LocalCvd.PolicyIdentifier = container.ServerCvd.PolicyIdentifier;
                T.Self.GetThrottler().Disable();
                T.Self.SetupEnvironmentForDownload();
            }
            StartMigration();
        }

        private void StartMigration()
        {
            // The start announcement is skipped when a layers warmup is needed.
            if (!ContainerLore.LayersWarmupNeeded(container)) {
                Announce(container.DeployImageOperationParams.StartAnnouncement); 
            }

            T.Self.PreventSystemSleep(container.DeployImageOperationParams.PreventSleepConfigurationKey);
            T.Self.GetMigrationManifestMolder().Mold();
            // The marquee must be in Migration before the prefetch starts, because
            // OnDownloadMigrationComplete ignores results in any other state.
            UpdateMarquee();
            T.Self.DeleteStreamingAreas();
            StartBatchPrefetch();
        }

        private void StartBatchPrefetch()
        {
            steady.StartBatchPrefetch(false, OnDownloadMigrationComplete);
        }

        private void UpdateMarquee()
        {
            marquee.UpdateWithManualProgress(DesktopState.Migration);
            marquee.CurrentDownloadCvdInfo = container.ServerCvd.Clone();
        }

        public void LogState(string action, ServerError error)
        {
            logger.InfoFormat("{0} - {1} (Connected: {2} State: {3} LocalCvd: {4} ServerCvd: {5}",
                action, error, T.Self.GetAgent().Connected, marquee.State,
                container.LocalCvd, container.ServerCvd);
        }

        public void OnDownloadMigrationComplete(ServerError status)
        {
            LogBook.LogMajorInfo("OnDownloadComplete {0}", status);
            LogState("OnDownloadComplete", status);
            marquee.LastDownloadServerError = status;
            marquee.LastDownloadCvdInfo = container.ServerCvd;
            // Requires exactly Migration, so a state carrying an extra flag such as Finalizing is
            // also ignored. The result is still recorded on the marquee before this check.
            if (marquee.State != DesktopState.Migration)
            {
                logger.WarnFormat("OnDownloadComplete called while not in Migration state. Doing nothing. Error: {0}; state: {1}",
                    status, marquee.State);
                return;
            }
            // Branch order matters: out-of-sync pauses and reconnects without a delay, retryable
            // errors reconnect after the configured interval, other failures go to
            // HandleDownloadError, and only success finishes.
            if (status.ErrorCode == ServerError.Code.PartialDiffOutOfSync)
            {
                desktopService.PauseTransferAndConnect();
            }
            else if (DesktopService.ShouldRetryLater(status))
            {
                desktopService.PauseTransferAndConnect(Interval("serverFailureRetryIntervalMs"));
            }
            else if (status.ErrorCode != ServerError.Code.Success)
            {
                T.Self.HandleDownloadError(status);
            }
            else
            {
                if (ContainerLore.LayersWarmupNeeded(container))
                {
                    desktopService.EnqueueAction(FinishMigrationWarmup);
                }
                else
                {
                    desktopService.EnqueueAction(FinishMigration);
                }
            }
        }

        /// <summary>
        /// The pending-boot commit is recorded before external tools run and the restart is
        /// requested, after the delta is applied and sleep and throttling are re-enabled.
        /// </summary>
        public void FinishMigration()
        {
            desktopService.LogState("FinishMigration");
             
            ApplyMigration();
            marquee.CurrentDownloadCvdInfo = null;
            steady.ReleaseSnapshotObjects();
            steady.EnableSleepAndThrottler();
            T.Self.GetEventLogger().Log(
                System.Diagnostics.EventLogEntryType.Information, 
                container.DeployImageOperationParams.FinishOperationMajorCode,
                EventCodes.MinorCode.FAILED_TO_EXECUTE_PROCESS_RETURNED_ERROR_CODE,
                string.Empty);

            T.Self.GetMarquee().PendingBootCommitOperation = CommitOperation.Migration;

            T.Self.RunPostOperationExternalTools(CommitOperation.Migration);
            desktopService.NormalRestart(container.DeployImageOperationParams.RebootRequestType);
        }

        /// <summary>
        /// Marks the layers warm, cancels the transfer and queues a new connect rather than
        /// restarting.
        /// </summary>
        public void FinishMigrationWarmup()
        {
            container.MarkLayersWarmup();
            steady.CancelTransfer(CancelSource.Undefined);
            T.Self.GetConnecteur().EnqueueConnect();
        }

        /// <summary>
        /// Unlike StartMigration this neither molds the manifest nor deletes streaming areas; it
        /// only restores sleep prevention, the Migration state and the prefetch.
        /// </summary>
        public void ResumeMigration()
        {
            T.Self.PreventSystemSleep(container.DeployImageOperationParams.PreventSleepConfigurationKey);
            marquee.UpdateWithManualProgress(DesktopState.Migration);
            StartBatchPrefetch();
        }

        private void ApplyMigration()
        {
            var necromancer = T.Self.CreateNecromancer();
            necromancer.ApplyDelta(CommitOperation.Migration, T.Self.GetRegistryPrep());
            necromancer.ScheduleMigrationChange();
        }

        public void MigrationNotEnoughDiskSpaceAction()
        {
            // The cast through object throws InvalidCastException if the last download error is
            // not a NotEnoughDiskSpaceError.
            T.Self.ReportNotEnoughDiskSpace((NotEnoughDiskSpaceError)
                (object)T.Self.GetMarquee().LastDownloadServerError, DesktopState.Migration);

            desktopService.RunDelayedAction(Interval("notEnoughDiskSpaceIntervalMs"), T.Self.GetConnecteur().OnTimerReconnect);
        }

        /// <summary>
        /// Reads an integer setting by key from the configuration, such as
        /// "serverFailureRetryIntervalMs".
        /// </summary>
        private int Interval(string keyName)
        {
            return T.Self.GetConfiguration().GetConfigInt(keyName);
        }

        private static void Announce(Notification.Announcement announcement)
        {
            T.Self.GetSafeNotifier().Announce(announcement, "");
        }

    }
}
