/*
 * Cancels the work in progress when a reboot is pending and the download has to be verified during
 * the pending boot. SetPendingBootValidationsTimer starts a repeating timer. Each tick queues
 * CheckForSeriousSystemChanges on the desktop service's action queue instead of running it in the
 * timer callback. When both conditions hold, the check stops the timer before it cancels, so the
 * cancel happens once.
 */
using System.Threading;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
    public class DeltaMCRepellant : IDeltaMCRepellant
    {
        public DeltaMCRepellant()
        {
            marquee = T.Self.GetMarquee();
            verisimilitude = T.Self.GetVerisimilitude();
        }

        public void SetPendingBootValidationsTimer()
        {
            // Because the old timer is cancelled first, calling this again replaces the running
            // timer instead of adding a second one.
            CancelValidationTimer();
            // The configured interval in milliseconds is used for both timer arguments.
            var validationTimerInterval = T.Self.GetConfiguration().GetConfigInt("pendingBootValidationsIntervalMs");

            logger.TraceFormat("SetPendingBootValidationsTimer for {0} ms", validationTimerInterval);

            validationTimer = T.Self.SetTimer(validationTimerInterval, validationTimerInterval,
                                              OnPendingBootValidation);
        }

        public void CheckForSeriousSystemChanges()
        {
            // Nothing is done unless the state holds the PendingReboot bit and the download must
            // be verified during the pending boot.
            if (DesktopState.PendingReboot != (marquee.State & DesktopState.PendingReboot))
            {
                return;
            }
            else if (!verisimilitude.ShouldVerifyDownloadDuringPendingBoot())
            {
                return;
            }
            else
            {
                LogBook.LogMajorInfo("Serious system changes detected - Canceling operation");
                // The timer is stopped before cancelling so that later ticks do not queue the
                // check again.
                CancelValidationTimer();

                // While file data streams before the reboot, only the transfer is cancelled. In any
                // other state, the commit is cancelled and the service reconnects.
                if (DesktopState.PendingRebootStreaming == marquee.State)
                {
                    T.Self.GetSteadyState().CommonCancelTransfer(CancelSource.Undefined);
                }
                else
                {
                    T.Self.GetDesktopService().CancelCommitAndConnect();
                }
            }
        }

        /// <summary>
        /// Timer callback; it only queues the check, so the state is read where the service runs
        /// its queued actions.
        /// </summary>
        public void OnPendingBootValidation()
        {
            T.Self.GetDesktopService().EnqueueAction(CheckForSeriousSystemChanges);
        }

        public void CancelValidationTimer()
        {
            logger.TraceFormat("CancelValidationTimer");
            T.Self.CancelTimer(validationTimer);
        }

        private readonly ILogger logger = LogFactory.GetLogger(typeof(DeltaMCRepellant));
        private IVerisimilitude verisimilitude;
        private IMarquee marquee;
        private Timer validationTimer;
    }
}
