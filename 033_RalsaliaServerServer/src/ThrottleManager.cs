/*
 * Limits how many weighted requests may hold credits at once, against a credit ceiling and a
 * batch-size threshold that are re-read from configuration on every acquire. A caller gets a
 * handle from AcquireHandle and later hands it to ReleaseHandle, which returns the handle's
 * allocated credits. Both methods change the shared credit count only under one lock. Handles for
 * passed-through or rejected requests come back already marked done, so releasing them changes
 * nothing.
 */
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Logger;
using Ralsalia.Server.Common.Server;

namespace Ralsalia.Server.Server
{
    public class ThrottleManager : IThrottleManager
    {
        /// <summary>
        /// Used both as the default credit ceiling and as the weight for the single-argument
        /// AcquireHandle.
        /// </summary>
        public const int FallbackNumCredits = 1;
        public const int FallbackThreshold = 1;

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ThrottleManager));

        private readonly string creditsConfig;
        private readonly string thresholdConfig;

        private readonly object padLock;

        /// <summary>
        /// Sum of the weights of handles granted and not yet released; read and written only under
        /// padLock.
        /// </summary>
        private long currentCredits = 0;

        public ThrottleManager(string creditsConfig, string thresholdConfig)
        {
            this.creditsConfig = creditsConfig;
            this.thresholdConfig = thresholdConfig;

            this.padLock = new object();
        }

        public ThrottleRequestHandle AcquireHandle(long batchSize)
        {
            return AcquireHandle(batchSize, FallbackNumCredits);
        }

        public ThrottleRequestHandle AcquireHandle(long batchSize, int weight)
        {
            // Both limits are read on each call, so a configuration change takes effect on the
            // next acquire, with 1 used when a setting cannot be read.
            var maxCredits = ConfigEnvironment.GetConfigNumericLong(this.creditsConfig, FallbackNumCredits);
            var batchThreshold = ConfigEnvironment.GetConfigNumericLong(this.thresholdConfig, FallbackThreshold);

            lock (this.padLock)
            {
                // Small batches bypass throttling entirely and take no credits, e.g. threshold 5
                // and batchSize 3 passes even when credits are full.
                if (batchSize < batchThreshold)
                {
                    logger.TraceFormat("Pass throttle num files {0} < NumOfFileThreshold {1} ",
                        batchSize, batchThreshold);
                    return Ignore(this.currentCredits, maxCredits);
                }

                // With max 3 and current 2, weight 1 gives 3 <= 3 and is granted, while weight 2
                // gives 4 > 3 and is rejected.
                if (this.currentCredits + weight <= maxCredits)
                {
                    this.currentCredits += weight;
                    logger.TraceFormat("Pass throttle num of files {0} after adding, " +
                                       "total clients {1} so pass. weight: {2}", batchSize, this.currentCredits,
                        weight);
                    return Next(weight, this.currentCredits, maxCredits);
                }

                logger.TraceFormat("Reject throttle num of files {0} already have {1} and MaxConcurrentClients {2}. " +
                                   "weight: {3}",
                    batchSize, this.currentCredits, maxCredits, weight);
                return Reject(this.currentCredits, maxCredits);
            }
        }

        public void ReleaseHandle(ThrottleRequestHandle handle)
        {
            lock (this.padLock)
            {
                // A handle already marked done (ignored, rejected or released) is skipped, so a
                // second release cannot subtract its credits twice.
                if (handle.IsDone)
                {
                    logger.TraceFormat("Tried to release a handle that was already released. Ignoring.");
                    return;
                }

                this.currentCredits -= handle.Allocated;
                logger.TraceFormat("Release throttle: after release num of clients: {0}", this.currentCredits);

                handle.IsDone = true;
            }
        }

        private static ThrottleRequestHandle Next(int weight, long current, long max)
        {
            return new ThrottleRequestHandle(weight, false, current, max);
        }

        private static ThrottleRequestHandle Ignore(long current, long max)
        {
            // Marked done at creation so ReleaseHandle leaves the count alone.
            return new ThrottleRequestHandle(0, false, current, max) { IsDone = true };
        }

        private static ThrottleRequestHandle Reject(long current, long max)
        {
            return new ThrottleRequestHandle(0, true, current, max) { IsDone = true };
        }
    }
}
