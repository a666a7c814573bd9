/*
 * Handles a request to collect a sysreport and upload it. The event handler stores the request
 * token on the marquee, cancels any transfer, and queues CollectSysreportAction on the desktop
 * service. That action does nothing if a collection is already flagged; otherwise it keeps the
 * system awake, collects the report, sets the flag, and starts the upload. The upload callback
 * clears the flag. On success it resets the token, re-enables sleep and the throttler, and
 * reconnects; a network error ends there, and any other error schedules a reconnect after a
 * configured interval.
 */
using Ralsalia.Agent;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;


namespace Ralsalia.Desktop.Service
{
    public class SysreportOperation : ISysreportOperation
    {
        private IDesktopService desktopService;
        private ISteadyState steady;
        private IMarquee marquee;
        
        readonly ILogger logger = LogFactory.GetLogger(typeof(SysreportOperation));

        public SysreportOperation(IDesktopService desktopService, ISteadyState steady, IContainer container)
        {
            this.desktopService = desktopService;
            this.steady = steady;
            marquee = T.Self.GetMarquee();
        }

        public void OnCollectSysreport(object sender, CollectSysreportArgs args)
        {
            LogBook.LogMajorInfo("OnCollectSysreport");

            marquee.SysreportToken = args.SysreportToken;
            marquee.CancelTransfer(CancelSource.SysReportUserAction);

            desktopService.EnqueueAction(CollectSysreportAction);
        }

        public void CollectSysreportAction()
        {
            if (marquee.CollectingSysreport)
            {
                logger.Info("Already collecting sysreport, so doing nothing");
                return;
            }

            T.Self.PreventSystemSleep("preventSleepOnSysreport");

            var filePath = T.Self.CollectSysreport();
            logger.InfoFormat("Collected Sysreport is at {0}", filePath);
            // The flag is set only after CollectSysreport returns and before the upload starts.
            // OnSysreportUploadComplete clears it again.
            marquee.CollectingSysreport = true;
            T.Self.GetAgent().UploadSysreport(marquee.SysreportToken, T.Self.GetSimpleFileOpener(), filePath, OnSysreportUploadComplete);
        }

        public void OnSysreportUploadComplete(ServerError status)
        {
            T.Self.GetMarquee().CollectingSysreport = false;
            logger.DebugFormat("OnSysreportUploadComplete {0}", status);
            // On a network error the token stays set and sleep stays prevented; nothing else is
            // scheduled here.
            if (status == ServerError.NetworkError)
            {
                return;
            }
            if (status != ServerError.Success)
            {
                T.Self.GetConnecteur().ReconnectAfterInterval(Interval("serverFailureRetryIntervalMs"));
                return;
            }

            // The token is reset only after a successful upload.
            marquee.SysreportToken = 0;
            steady.EnableSleepAndThrottler();
            T.Self.GetConnecteur().EnqueueConnect();
        }

        private int Interval(string keyName)
        {
            return T.Self.GetConfiguration().GetConfigInt(keyName);
        }
    }
}
