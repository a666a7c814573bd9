/*
 * Downloads a base image and applies it when the download ends. The two public entry actions check
 * approval and cancel any running transfer. They then reset verification tracking and reach a
 * shared start path. That path announces the download, blocks system sleep, builds the download
 * manifests, sets the marquee to DownloadImage and starts a batch prefetch. The prefetch reports
 * back through OnDownloadImageComplete, which does nothing unless the marquee is still in
 * DownloadImage. On success it queues either a layers-warmup finish or the full finish. The full
 * finish either starts verification, passing the start path along, or applies the image and asks
 * for a restart.
 */
using Ralsalia.Agent;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Notification;

namespace Ralsalia.Desktop.Service
{
    public class DownloadImageOperation : IDownloadImageOperation
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof(DownloadImageOperation));

        /// <summary>
        /// The marquee and verisimilitude objects come from T.Self in the constructor and hold the
        /// state shared by every step below.
        /// </summary>
        private IDesktopService desktopService;
        private ISteadyState steady;
        private IContainer container;
        private IVerisimilitude verisimilitude;
        private IMarquee marquee;

        public DownloadImageOperation(IDesktopService desktopService, ISteadyState steady, IContainer container)
        {
            this.desktopService = desktopService;
            this.steady = steady;
            this.container = container;
            marquee = T.Self.GetMarquee();
            verisimilitude = T.Self.GetVerisimilitude();
        }

        /// <summary>
        /// Unlike DownloadImageAction, this also clears the PVD state and saves the server CVD as
        /// the local PVD before the download starts.
        /// </summary>
        public void DayZeroWithBiAction()
        {
            container.Gofer.VerifyImageOperationApproval();
            // The running transfer is cancelled before the local PVD state is replaced and a new
            // prefetch is started.
            steady.CancelTransfer(CancelSource.Undefined);
            container.CleanPvdState();
            container.SaveAsLocalPvd(container.ServerCvd);
            StartDownloadImage();
        }

        public void DownloadImageAction()
        {
            container.Gofer.VerifyImageOperationApproval();
            steady.CancelTransfer(CancelSource.Undefined);
            StartDownloadImage();
        }

        /// <summary>
        /// Resets verification tracking and records a download start. Calls made after verification
        /// go straight to StartDownloadImageWithoutVerification, so they skip this reset.
        /// </summary>
        private void StartDownloadImage()
        {
            verisimilitude.Reset();
            verisimilitude.OnStartDownload();
            StartDownloadImageWithoutVerification();
        }

        /// <summary>
        /// Also passed to StartVerification by FinishDownloadImage. Setting the marquee to
        /// DownloadImage before the prefetch starts is what lets OnDownloadImageComplete accept the
        /// result later.
        /// </summary>
        public void StartDownloadImageWithoutVerification()
        {            
            AnnounceDownloadImage();
            T.Self.PreventSystemSleep("preventSleepOnDownloadImage");
            T.Self.GetDownloadImageManifestMolder().MoldDownloadImageManifests();
            marquee.UpdateWithManualProgress(DesktopState.DownloadImage);
            marquee.CurrentDownloadCvdInfo = container.ServerCvd.Clone();
            T.Self.DeleteStreamingAreas();
            steady.StartBatchPrefetch(false, OnDownloadImageComplete);
        }

        /// <summary>
        /// VerifyingDownload takes priority. When layers warmup is needed, no announcement is made.
        /// Otherwise the plain DownloadImage announcement is sent.
        /// </summary>
        private void AnnounceDownloadImage()
        {
            if (marquee.VerifyingDownload)
            {
                Announce(Announcement.VerifyingDownload);
            }
            else if (ContainerLore.LayersWarmupNeeded(container))
            {
            }
            else
            {
                Announce(Announcement.DownloadImage);
            }
        }

        private static void Announce(Announcement announcement)
        {
            T.Self.GetSafeNotifier().Announce(announcement, "");
        }

        /// <summary>
        /// Reads an integer setting by key. Here it gives the retry delay in milliseconds.
        /// </summary>
        private int Interval(string keyName)
        {
            IConfiguration configuration = T.Self.GetConfiguration();
            return configuration.GetConfigInt(keyName);
        }

        /// <summary>
        /// Receives the prefetch result. The status and server CVD are stored on the marquee before
        /// the state check, so they are recorded even when the method returns early.
        /// </summary>
        public void OnDownloadImageComplete(ServerError status)
        {
            LogBook.LogMajorInfo("OnDownloadComplete {0}", status);            
            LogState("OnDownloadComplete", status);
            marquee.LastDownloadServerError = status;
            marquee.LastDownloadCvdInfo = container.ServerCvd;
            // A result that arrives after the state has left DownloadImage is logged and dropped,
            // so no finish or retry is started from a stale callback.
            if (marquee.State != DesktopState.DownloadImage)
            {
                logger.WarnFormat("OnDownloadComplete called while not in DownloadImage state. Doing nothing. Error: {0}; state: {1}", status, marquee.State);
                return;
            }

            // The checks run in this order: PartialDiffOutOfSync pauses and reconnects with no
            // delay; retry-later errors pause for the configured interval; any other non-success
            // goes to HandleDownloadError; only Success moves on to the finish.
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
                EnqueueFinishOperation();
            }
        }

        /// <summary>
        /// The finish is queued on the desktop service rather than run inside the prefetch
        /// callback.
        /// </summary>
        private void EnqueueFinishOperation()
        {
            if (ContainerLore.LayersWarmupNeeded(container))
            {
                desktopService.EnqueueAction(FinishDownloadImageWarmup);
            }
            else
            {
                desktopService.EnqueueAction(FinishDownloadImage);
            }
        }

        /// <summary>
        /// The warmup finish marks the layers as warmed up, stops the transfer and queues a
        /// connect. It does not apply the image or restart.
        /// </summary>
        public void FinishDownloadImageWarmup()
        {
            container.MarkLayersWarmup();
            steady.CancelTransfer(CancelSource.Undefined);
            T.Self.GetConnecteur().EnqueueConnect();
        }

        public void FinishDownloadImage()
        {
            // When verification is required first, approval is checked again and
            // StartDownloadImageWithoutVerification is passed to StartVerification.
            if (verisimilitude.ShouldVerifyDownloadBeforePendingBoot())
            {
                container.Gofer.VerifyImageOperationApproval();
                steady.StartVerification(StartDownloadImageWithoutVerification);
            }
            else
            {
                // The image is applied first. Then the download markers are cleared, snapshot
                // objects released, sleep and throttler re-enabled and the event logged. The
                // pending commit operation is recorded before the restart is requested.
                desktopService.LogState("FinishDownloadImage");
                ApplyImage();
                marquee.VerifyingDownload = false;                
                marquee.CurrentDownloadCvdInfo = null;
                steady.ReleaseSnapshotObjects();
                steady.EnableSleepAndThrottler();
                T.Self.GetEventLogger().Log(System.Diagnostics.EventLogEntryType.Information, EventCodes.MajorCode.FINISH_DOWNLOAD_BI, EventCodes.MinorCode.NONE, FormatBiName(container.PendingImagesInfo));
                T.Self.GetMarquee().PendingBootCommitOperation = CommitOperation.DownloadImage;
                desktopService.NormalRestart(RebootRequestType.DownloadImage);
                T.Self.GetDeltaMCRepellant().SetPendingBootValidationsTimer();
            }
        }

        private void ApplyImage()
        {
            INecromancer necromancer = T.Self.CreateNecromancer();
            necromancer.ApplyDelta(CommitOperation.DownloadImage, T.Self.GetRegistryPrep());            
            necromancer.ScheduleImageChange();
        }

        /// <summary>
        /// Resumes an interrupted download. It does not cancel a transfer, reset verification,
        /// announce anything or rebuild manifests. It only re-enters DownloadImage and restarts the
        /// prefetch with the same completion callback.
        /// </summary>
        public void ResumeDownloadImageAction()
        {
            container.Gofer.VerifyImageOperationApproval();
            T.Self.PreventSystemSleep("preventSleepOnDownloadImage");
            marquee.UpdateWithManualProgress(DesktopState.DownloadImage);
            steady.StartBatchPrefetch(false, OnDownloadImageComplete);
        }

        /// <summary>
        /// Joins the image names with ", ". For example, images named A and B give "A, B", and an
        /// empty array gives an empty string.
        /// </summary>
        private static string FormatBiName(BiInfo[] ids)
        {
            System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();
            foreach (BiInfo id in ids)
            {
               names.Add(id.Name);
            }
            return string.Join(", ", names.ToArray());
        }

        /// <summary>
        /// Logs the action and error together with the connection state, marquee state and both
        /// CVDs, for tracing completion callbacks.
        /// </summary>
        public void LogState(string action, ServerError error)
        {
            logger.InfoFormat("{0} - {1} (Connected: {2} State: {3} LocalCvd: {4} ServerCvd: {5}",
                             action, error, T.Self.GetAgent().Connected, marquee.State, container.LocalCvd, container.ServerCvd);
        }
    }
}
