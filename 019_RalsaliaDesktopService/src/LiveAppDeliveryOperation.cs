/*
 * Runs live app delivery. It first cancels any transfer, keeps the machine awake, molds the
 * delivery manifests and switches the state to LiveAppDelivery. If the local disk agent is
 * configured, it queues the finish step at once; otherwise it starts a batch prefetch whose
 * completion callback queues it. The finish step commits layer changes unless dry-run mode is
 * configured. It then returns to Idle, allows sleep, re-enables the throttler and queues a
 * reconnect. Finishing always goes through desktopService.EnqueueAction rather than running
 * inline.
 */
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Notification;

namespace Ralsalia.Desktop.Service
{
    public class LiveAppDeliveryOperation : ILiveAppDeliveryOperation
    {
        /// <summary>
        /// Services captured once at construction. Some methods instead fetch the marquee again
        /// from T.Self.
        /// </summary>
        private IDesktopService desktopService;
        private ISteadyState steady;
        private IMarquee marquee;
        private IContainer container;
        private readonly static ILogger logger = LogFactory.GetLogger(typeof(LiveAppDeliveryOperation));

        public LiveAppDeliveryOperation()
        {
            desktopService = T.Self.GetDesktopService();
            steady = T.Self.GetSteadyState();
            marquee = T.Self.GetMarquee();
            container = T.Self.GetContainer();
        }

        public void LiveAppDeliveryAction()
        {
            steady.CancelTransfer(CancelSource.Undefined);
            T.Self.PreventSystemSleep("preventSleepOnDownloadImage");
            T.Self.GetDownloadImageManifestMolder().MoldLiveAppDeliveryManifests();
            T.Self.GetMarquee().Update(DesktopState.LiveAppDelivery, T.Self.CreateManualProgressToken());
            if (ShouldUseLocalDiskAgent())
            {
                desktopService.EnqueueAction(FinishLiveLayerDelivery);
            }
            else
            {
                StageAppFromServer();
            }
        }

        private void StageAppFromServer()
        {
            steady.StartBatchPrefetch(false, OnLiveAppDeliveryComplete);
        }

        private static bool ShouldUseLocalDiskAgent()
        {
            return T.Self.GetConfiguration().GetConfigBool("useLocalDiskAgentForLayers");
        }

        public void OnLiveAppDeliveryComplete(ServerError serverError)
        {
            LogBook.LogMajorInfo("OnDownloadComplete {0}", serverError);
            LogState("OnDownloadComplete", serverError);
            // The error and server CVD are recorded before the state check, so they are stored
            // even when the callback is otherwise ignored.
            marquee.LastDownloadServerError = serverError;
            marquee.LastDownloadCvdInfo = container.ServerCvd;
            // A completion that arrives after the state has left LiveAppDelivery changes nothing
            // further.
            if (marquee.State != DesktopState.LiveAppDelivery)
            {
                logger.WarnFormat("OnDownloadComplete called while not in LiveAppDelivery state. Doing nothing. Error: {0}; state: {1}", serverError, marquee.State);
                return;
            }
            // On a file transfer error the finish step is not queued, and the state stays
            // LiveAppDelivery with sleep still prevented. Every other error code goes on to
            // finishing.
            if (serverError.ErrorCode == ServerError.Code.FileTransferError)
            {
                desktopService.PauseTransferAndConnect();
                return;
            }
            logger.InfoFormat("OnLiveAppDeliveryComplete");
            desktopService.EnqueueAction(FinishLiveLayerDelivery);
            return;
        }

        public void LogState(string action, ServerError error)
        {
            logger.InfoFormat("{0} - {1} (Connected: {2} State: {3} LocalCvd: {4} ServerCvd: {5}", action, error, T.Self.GetAgent().Connected, marquee.State, container.LocalCvd, container.ServerCvd);
        }

        private bool ShouldDryRun()
        {
            return T.Self.GetConfiguration().GetConfigBool("liveAppDryRunMode");
        }

        public void FinishLiveLayerDelivery()
        {
            logger.InfoFormat("FinishLiveAppDelivery");
            CommitLayerChanges();

            // These steps run even in dry-run mode, so the machine always returns to Idle with
            // sleep allowed.
            T.Self.CreateLogCapsule();
            T.Self.GetMarquee().Update(DesktopState.Idle, null);
            T.Self.AllowSystemSleep();
            T.Self.GetThrottler().NotifyTransferEndedAndEnable();
            T.Self.GetConnecteur().EnqueueConnect();
            logger.InfoFormat("LiveAppDelivery completed");
        }

        private void CommitLayerChanges()
        {
            // Dry-run mode skips linking, delta delivery and the commit.
            if (ShouldDryRun())
            {
                return;
            }
            if (ShouldUseLocalDiskAgent())
            {
                T.Self.LinkAppFromLocalDisk();
            }
            else
            {
                T.Self.LiveDeliverDeltaFiles();
            }
            // Registry preparation must complete before the commit operation is recorded and the
            // commit runs.
            T.Self.GetRegistryPrep().Wait();
            // Recorded in volatile configuration before LiveCommitBiAndCvd runs.
            SetCommitOperation();
            T.Self.LiveCommitBiAndCvd();
            logger.Debug("Refreshing Explorer");
            T.Self.GetSafeNotifier().RefreshExplorer();
        }

        private static void SetCommitOperation()
        {
            T.Self.GetVolatileConfiguration().SetStringValue("NextCommitOperation", (CommitOperation.LiveAppDelivery).ToString());
        }

        /// <summary>
        /// Saves the server CVD as the local one with its pending layers marked as actual, then
        /// stores the pending images info as the actual images info.
        /// </summary>
        public static void LiveCommitBiAndCvd()
        {
            var container = T.Self.GetContainer();
            SaveServerCvdWithActual(container);
            container.SaveActualImagesInfo(container.PendingImagesInfo);
        }

        private static void SaveServerCvdWithActual(IContainer container)
        {
            var actualPvd = container.ServerCvd.Clone();
            // The saved copy's ActualLayers is set to its PendingLayers before it is saved as the
            // local PVD.
            actualPvd.ActualLayers = actualPvd.PendingLayers;
            container.SaveAsLocalPvd(actualPvd);
        }
    }
}
