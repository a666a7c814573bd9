using System.Threading;
using Ralsalia.Common.Logger;

namespace Ralsalia.Desktop.Notification
{
    /// <summary>
    /// Each status the service sends is a heartbeat. Without one for WatchdogIntervalMs (at start,
    /// WatchdogServiceLoadIntervalMs, as the service may still be loading) the tray shows the
    /// malfunction state.
    /// </summary>
    public class NotifierWatchdog : INotifierWatchdog
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(NotifierWatchdog));
        private readonly Timer timer;

        public NotifierWatchdog()
        {
            timer = T.Self.SetTimer(Constants.WatchdogServiceLoadIntervalMs, Constants.WatchdogIntervalMs, OnServiceSilent);
        }

        public void ServiceIsAlive()
        {
            timer.Change(Constants.WatchdogIntervalMs, Constants.WatchdogIntervalMs);
        }

        private static void OnServiceSilent()
        {
            logger.Warn("No status from the desktop service within the watchdog interval");
            TrayMalfunction.SetMalfunctionGui("ServiceIsDownMessage");
        }
    }
}
