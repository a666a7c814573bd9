/*
 * Drives the set-driver-library flow in three steps linked by callbacks. Start cancels any
 * transfer, keeps the system awake, molds the driver library manifest, moves the marquee into the
 * SetDriverLibrary state, and begins a batch prefetch with OnDownloadComplete as the callback.
 * That callback records the result. Only when the state is still SetDriverLibrary and the download
 * succeeded does it queue Finish on the desktop service; other errors go to the download error
 * handler. Finish delivers the library live, returns the state to Idle, and re-enables sleep and
 * the throttler; it then either restarts the machine to commit at boot or reconnects.
 */
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public class SetDriverLibraryOperation : ISetDriverLibraryOperation
    {
        readonly ILogger logger = LogFactory.GetLogger(typeof(SetDriverLibraryOperation));

        /// <summary>
        /// These are looked up once, in the constructor. Some methods below still fetch the marquee
        /// and the container again when they run.
        /// </summary>
        private IDesktopService desktopService;
        private ISteadyState steady;
        private IMarquee marquee;
        private IContainer container;

        public SetDriverLibraryOperation()
        {
            desktopService = T.Self.GetDesktopService();
            steady = T.Self.GetSteadyState();
            marquee = T.Self.GetMarquee();
            container = T.Self.GetContainer();
        }

        public void Start()
        {
            steady.CancelTransfer(CancelSource.Undefined);
            T.Self.PreventSystemSleep("preventSleepOnSetDriverLibrary");
            T.Self.GetDriverLibraryManifestMolder().Mold();
            T.Self.GetMarquee().Update(DesktopState.SetDriverLibrary, T.Self.CreateManualProgressToken());
            steady.StartBatchPrefetch(false, OnDownloadComplete);
        }

        public void Finish()
        {
            logger.InfoFormat("FinishSetDriverLibrary");

            bool needReboot = FinishPrebootSetDriverLibraryOperation();
            if (needReboot)
            {
                FinishRebootSetDriverLibraryOperation();
                return;
            }
            FinishLiveSetDriverLibraryOperation();
        }

        public void OnDownloadComplete(ServerError status)
        {
            LogBook.LogMajorInfo("OnDownloadComplete {0}", status);
            LogState("OnDownloadComplete", status);

            // Recorded before the state check, so even an ignored completion leaves its error and
            // the server Cvd on the marquee.
            marquee.LastDownloadServerError = status;
            marquee.LastDownloadCvdInfo = container.ServerCvd;

            if (marquee.State != DesktopState.SetDriverLibrary)
            {
                logger.WarnFormat("OnDownloadComplete called while not in SetDriverLibrary state. Doing nothing. Error: {0}; state: {1}", status, marquee.State);
                return;
            }

            if (status.ErrorCode == ServerError.Code.Success)
            {
                // Finish is queued rather than called here, so it runs later as a desktop service
                // action instead of inside the download callback.
                desktopService.EnqueueAction(Finish);
                return;
            }
            T.Self.HandleDownloadError(status);
        }

        private void FinishLiveSetDriverLibraryOperation()
        {
            T.Self.GetConnecteur().EnqueueConnect();
        }

        private void FinishRebootSetDriverLibraryOperation() 
        {
            // The pending commit operation is stored on the marquee before the restart is
            // requested.
            T.Self.GetMarquee().PendingBootCommitOperation = CommitOperation.SetDriverLibrary;
            desktopService.NormalRestart(Notification.RebootRequestType.DriverLibrary);
        }

        private static bool FinishPrebootSetDriverLibraryOperation()
        {
            T.Self.GetContainer().SetCommitDriverLibrary();
            bool needReboot;
            // Whatever needReboot is, the state is set back to Idle and sleep and the throttler
            // are restored before Finish decides between restarting and reconnecting.
            T.Self.LiveDeliverDriverLibrary(out needReboot);
            T.Self.GetMarquee().Update(DesktopState.Idle, null);
            T.Self.AllowSystemSleep();
            T.Self.GetThrottler().NotifyTransferEndedAndEnable();
            return needReboot;
        }

        public void LogState(string action, ServerError error)
        {
            logger.InfoFormat("{0} - {1} (Connected: {2} State: {3} LocalCvd: {4} ServerCvd: {5}",
                action, error, T.Self.GetAgent().Connected, marquee.State, container.LocalCvd, container.ServerCvd);
        }
    }
}
