/*
 * Runs a recurring task that reads every subnet bandwidth limit from storage and hands the list to
 * the bandwidth manager. The base task is created with the name "bandwidthLimitsUpdate" and the
 * value 10000. The constructor schedules UpdateBandwidthLimitations on the scheduler and keeps the
 * returned timer in the inherited timer field. The welcome and goodbye overrides only log start
 * and stop.
 */
using Ralsalia.Common.Logger;
using Ralsalia.Common.Time;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Entities;

namespace Ralsalia.Server.Server.BandwidthLimitation
{
    public class BandwidthManagementThread : SafeRecursiveTask
    {
        static readonly ILogger logger = LogFactory.GetLogger(typeof(BandwidthManagementThread));

        readonly IDatabaseEnvironment databaseEnvironment;
        readonly IBandwidthManager manager;

        public BandwidthManagementThread(IDatabaseEnvironment databaseEnvironment, IScheduler scheduler, IBandwidthManager manager)
            : base(scheduler, "bandwidthLimitsUpdate", 10000)
        {
            this.databaseEnvironment = databaseEnvironment;
            this.manager = manager;
            timer = Scheduler.Schedule(UpdateBandwidthLimitations, "BandwidthManagement");
        }

        private void UpdateBandwidthLimitations(ITimer obj)
        {
            logger.VerboseFormat("Updating bandwidth limitations.");

            // The full limit list is fetched on every run; no filtering by server is done here.
            var subnetLimits = databaseEnvironment.Storage.RunQuery(s => databaseEnvironment.CommonStorageOperations.GetBandwidthLimits(s));
            manager.ApplyLimitations(subnetLimits);
        }

        protected override void WelcomeMessage()
        {
            logger.Trace("Starting bandwidth limitations thread.");
        }

        protected override void GoodbyeMessage()
        {
            logger.Trace("Stopping bandwidth limitations thread.");
        }
    }
}
