using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;

namespace Ralsalia.Net.Throttling
{
    /// <summary>
    /// An implementation of a rate limiter that contains a chain of rate limiters.
    /// Each rate limiter in the chain has the opportunity to perform a wait before this rate limiter
    /// finishes waiting.
    /// </summary>
    public class ChainedRateLimiter : IMultiLimiter
    {
        /// <summary>
        /// Helper class to handle async Pace calls. 
        /// </summary>
        private class AsyncCookie
        {
            public int pendingCount;
            public Action callback;

            public void OnPaceWaitComplete()
            {
                // Only the call that brings the count to zero runs the callback, so it fires once
                // per Pace even when limiters finish on different threads.
                if (System.Threading.Interlocked.Decrement(ref pendingCount) == 0)
                {
                    callback();
                }
            }
        }

        /// <summary>
        /// Cached copy of base limiter to allow resetting of chain when changed
        /// </summary>
        private readonly IRateLimiter baseLimiter;


        /// <summary>
        /// The rate limiter chain
        /// </summary>
        private IList<IRateLimiter> limiterChain = new List<IRateLimiter>();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="baseLimiter">The base rate limiter that is always in the chain.</param>
        public ChainedRateLimiter(IRateLimiter baseLimiter)
        {
            this.baseLimiter = baseLimiter;

            // start witn basic chain - no additions
            limiterChain.Add(baseLimiter);
        }

        public void Dispose()
        {
            // Unsubscribes every limiter in the current chain, the base included, and then
            // disposes only the base.
            UnsubscribeFromPreviousLimitersObservation();

            // don't dispose of the external limiters here- they didn't allocate them and won't really do that.
            baseLimiter.Dispose();
        }


        public IBandwidthSensor BandwidthSensor
        {
            get
            {
                return baseLimiter.BandwidthSensor;
            }
        }

        public double MinAllowedThroughput
        {
            get
            {
                return baseLimiter.MinAllowedThroughput;
            }
            set
            {
                baseLimiter.MinAllowedThroughput = value;
            }
        }

        public double MaxAllowedThroughput
        {
            get
            {
                return baseLimiter.MaxAllowedThroughput;
            }
            set
            {
                baseLimiter.MaxAllowedThroughput = value;
            }
        }

        public int PacingResetTime
        {
            get
            {
                return baseLimiter.PacingResetTime;
            }
            set
            {
                // Getters read the base limiter only, so setters write every chain member to keep
                // all of them reporting the same value.
                foreach (IRateLimiter limiter in limiterChain)
                {
                    // Just set it on all of them to make sure they're in sync. 
                    limiter.PacingResetTime = value;
                }
            }
        }

        public int MinSleepTime
        {
            get
            {
                return baseLimiter.MinSleepTime;
            }
            set
            {
                foreach (IRateLimiter limiter in limiterChain)
                {
                    // Just set it on all of them to make sure they're in sync. 
                    limiter.MinSleepTime = value;
                }
            }
        }

        public int MaxSleepTime
        {
            get
            {
                return baseLimiter.MaxSleepTime;
            }
            set
            {
                foreach (IRateLimiter limiter in limiterChain)
                {
                    // Just set it on all of them to make sure they're in sync. 
                    limiter.MaxSleepTime = value;
                }
            }
        }

        public int MinBytesToPace
        {
            get
            {
                return baseLimiter.MinBytesToPace;
            }
            set
            {
                foreach (IRateLimiter limiter in limiterChain)
                {
                    // Just set it on all of them to make sure they're in sync. 
                    limiter.MinBytesToPace = value;
                }
            }
        }


        public AsyncPaceStatus Pace(long bytes, Action onPaceCompleted)
        {
            // this "can" be async. We need to be careful that we can have it be used in an offline limiter.
            ICollection<IRateLimiter> chainSnapshot = limiterChain;

            // One pending slot per limiter. The count is fixed before any Pace call, so early
            // completions cannot reach zero too soon.
            AsyncCookie cookie = new AsyncCookie() { pendingCount = chainSnapshot.Count, callback = onPaceCompleted };
            
            foreach (IRateLimiter rateLimiter in chainSnapshot)
            {
                var status = rateLimiter.Pace(bytes, cookie.OnPaceWaitComplete);

                // A synchronous completion does not invoke the passed callback here, so the slot
                // is released directly.
                if (status == AsyncPaceStatus.Completed)
                {
                    cookie.OnPaceWaitComplete();
                }
            }

           // Always Pending, even when every limiter finished at once; in that case
           // onPaceCompleted has already run before this returns.
           return AsyncPaceStatus.Pending;
        }

        public void SetRateLimiters(IList<IRateLimiter> limiters)
        {
            IList<IRateLimiter> newChain = new List<IRateLimiter>(limiters);
            // The base limiter always ends the chain, whatever list is given.
            newChain.Add(baseLimiter);

            // close down our subscription to the rate limiters...
            UnsubscribeFromPreviousLimitersObservation();

            // The old chain is unsubscribed before the swap, and the new one is subscribed after
            // it, so no limiter stays subscribed twice.
            limiterChain = newChain;

            // listen to the new rate limiters.
            SubscribeToNewLimitersObservation();
        }

        private void SubscribeToNewLimitersObservation()
        {
            foreach (IRateLimiter limiter in limiterChain)
            {
                limiter.AddObserved();
            }
        }

        private void UnsubscribeFromPreviousLimitersObservation()
        {
            foreach (IRateLimiter limiter in limiterChain)
            {
                limiter.RemoveObserved();
            }
        }

        public void AddObserved()
        {
            // nothing to = we don't proxy the observation. Those events we will create ourselves as we listen to all obnservations over the chain.
        }

        public void RemoveObserved()
        {
            // nothing to = we don't proxy the observation. Those events we will create ourselves as we listen to all obnservations over the chain.
        }

        /// <summary>
        /// Always 0, because no totals are kept across the chain.
        /// </summary>
        public int ReportTotalObserved()
        {
            // we don't really keep track of overall statistics
            return 0;
        }
    }
}
