/*
 * Paces asynchronous work to a target byte rate. Each Pace call adds its bytes to a running total
 * counted from paceStart. When that total runs ahead of the allowed rate by at least MinSleepTime,
 * the call is queued and the timer is armed instead of completing at once. When the timer fires,
 * OnPaceWaitComplete releases the head of the queue, restarts the window at the scheduled finish
 * time and paces the remaining entries again in order. Pace and the timer callback share
 * totalBytes, paceStart, pendingPaceFinish and executionQueue under padlock, and an infinite
 * MaxAllowedThroughput (the default) turns counting off.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Time;

namespace Ralsalia.Net.Throttling
{
    public class RateLimiter : IRateLimiter, IDisposable, IConnectionObserver
    {
        /// <summary>
        /// One queued request: its byte count and the callback to run once the request is released.
        /// </summary>
        private struct PendingPace
        {
            public long bytes;
            public Action callback;
        }

        #region Constants

        /// <summary>
        /// Milliseconds a window may age before the next Pace call discards it and starts a new
        /// one.
        /// </summary>
        private const int DefaultPacingResetTime = 15000;
        private const int DefaultMinSleepTime = 100;
        private const int DefaultMaxSleepTime = 10000;
        private const int DefaultMinBytesToPace = 256;
        /// <summary>
        /// Floor, in bytes per second, on the rate that CalculateExpectedTime divides by.
        /// </summary>
        private const double DefaultMinAllowedThroughput = 1024; // 1KBps
        public const double DefaultMaxAllowedThroughput = Double.PositiveInfinity;
        /// <summary>
        /// Used only to show byte counts and rates in kilobytes in log lines.
        /// </summary>
        private const double KB = 1024;

        #endregion

        #region IRateLimiter Members
        public int PacingResetTime { get; set; }

        public int MinSleepTime { get; set; }

        public int MaxSleepTime { get; set; }

        public int MinBytesToPace { get; set; }

        public double MinAllowedThroughput { get; set; }

        public double MaxAllowedThroughput
        {
            get
            {
                return maxAllowedThroughput;
            }
            set
            {
                // if the parameter value is NaN, preserve the current value
                maxAllowedThroughput = Double.IsNaN(value) ? maxAllowedThroughput : value;
                // Changing the limit discards the current window, because paceStart goes back to
                // DateTime.MinValue, so the next Pace call starts a new window holding only its
                // own bytes.
                ResetState(DateTime.MinValue, 0);
            }
        }        

        public IBandwidthSensor BandwidthSensor
        {
            get { return bandwidthSensor; }
        }

        #endregion

        #region Members
        private readonly IScheduler scheduler;
        private readonly IBandwidthSensor bandwidthSensor;
        private readonly string name;

        /// <summary>
        /// Together with totalBytes this defines the current window, bytes counted since paceStart;
        /// DateTime.MinValue means no window exists yet.
        /// </summary>
        private DateTime paceStart;
        private long totalBytes;

        private double maxAllowedThroughput;
        private readonly Object padlock;
        /// <summary>
        /// A non-empty queue means a wait is outstanding: the head entry is the one the timer was
        /// armed for, and later entries arrived during the wait.
        /// </summary>
        private readonly Queue<PendingPace> executionQueue;
        private readonly ITimer timer;
        /// <summary>
        /// Set by TriggerTimer and used by OnPaceWaitComplete as the new window start, so the time
        /// spent waiting is not counted again in the next window.
        /// </summary>
        private DateTime pendingPaceFinish;
        private int numOfObserved;

        /// <summary>
        /// Logger for this class.
        /// </summary>
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(RateLimiter));

        #endregion Members

        #region Constructor
        public RateLimiter(IScheduler scheduler, IBandwidthSensor bandwidthSensor, string limiterName)
        {
            this.scheduler = scheduler;
            this.bandwidthSensor = bandwidthSensor;
            this.name = limiterName;

            PacingResetTime = DefaultPacingResetTime;
            MinAllowedThroughput = DefaultMinAllowedThroughput;
            MinSleepTime = DefaultMinSleepTime;
            MaxSleepTime = DefaultMaxSleepTime;           
            MinBytesToPace = DefaultMinBytesToPace;

            maxAllowedThroughput = DefaultMaxAllowedThroughput;
            paceStart = DateTime.MinValue;
            totalBytes = 0;

            // Create the timer using our wait-complete callback
            timer = scheduler.Schedule(OnPaceWaitComplete, "AsyncPacing");
            padlock = new Object();
            executionQueue = new Queue<PendingPace>();
        }

        #endregion Constructor

        #region IRateLimiter Members
        public AsyncPaceStatus Pace(long bytes, Action onPaceCompleted)
        {
            DateTime now;
            lock (padlock)
            {
                // While a wait is outstanding, new calls join the queue without being sampled or
                // counted, which keeps callbacks in call order; they are counted when
                // OnPaceWaitComplete paces them again.
                if (executionQueue.Count > 0)
                {
                    executionQueue.Enqueue(new PendingPace { bytes = bytes, callback = onPaceCompleted });
                    return AsyncPaceStatus.Pending;
                }
                logger.VerboseFormat("{0} pace: {1} bytes", name, bytes);

                this.bandwidthSensor.Sample(bytes);

                // With no limit the bytes still reach the sensor, but no window is kept and the
                // call never waits.
                if (Double.IsInfinity(MaxAllowedThroughput))
                {
                    return AsyncPaceStatus.Completed;
                }
                // count total bytes throughput
                now = this.scheduler.UtcNow;
                totalBytes += bytes;

                if (paceStart == DateTime.MinValue)
                {
                    // Both reset branches replace the sum just taken with this call's bytes alone,
                    // so only traffic from now on counts; with PacingResetTime 15000, a window
                    // started 20 s ago is reset here rather than paced.
                    ResetState(now, bytes);
                    return AsyncPaceStatus.Completed;
                }

                // see if we need a state reset
                if ((now - paceStart).TotalMilliseconds > PacingResetTime)
                {
                    ResetState(now, bytes);
                    return AsyncPaceStatus.Completed;
                }

                return CalculateAndPace(now, bytes, onPaceCompleted);
            }
        }
        #endregion IRateLimiter Members

        #region Private methods

        private AsyncPaceStatus CalculateAndPace(DateTime now, long bytes, Action onPaceCompleted)
        {
            // Windows holding fewer than MinBytesToPace bytes are never delayed.
            if (totalBytes < MinBytesToPace)
            {
                return AsyncPaceStatus.Completed;
            }

            DateTime expected = CalculateExpectedTime();
            // Example: allowed 10240 B/s and totalBytes 20480 give expected = paceStart + 2 s; if
            // now is paceStart + 0.5 s, deltaMillis is 1500, so the call waits.
            var deltaMillis =(int) (expected - now).TotalMilliseconds;
            logger.VerboseFormat(
                "{0} pace: total: {1:F1}kb, allowed: {2:F1}kb/s, expected vs now: {3:N0}ms",
                name, totalBytes/KB, MaxAllowedThroughput/KB, deltaMillis);

            // A delay below MinSleepTime is not worth a timer, so the call completes slightly
            // ahead of the rate.
            if (deltaMillis < MinSleepTime)
            {
                return AsyncPaceStatus.Completed;
            }

            executionQueue.Enqueue(new PendingPace { bytes = bytes, callback = onPaceCompleted });
            TriggerTimer(now, deltaMillis);
            return AsyncPaceStatus.Pending;
        }

        private DateTime CalculateExpectedTime()
        {
            // Taking the larger value keeps the divisor at least MinAllowedThroughput; a limit of
            // 512 B/s is computed as 1024 B/s here.
            double allowed = Math.Max(MinAllowedThroughput, MaxAllowedThroughput);
            return paceStart + TimeSpan.FromSeconds(totalBytes/allowed);
        }

        private void TriggerTimer(DateTime now, int deltaMillis)
        {
            // A long delay is capped; for example, deltaMillis 25000 gives a 10000 ms wait, after
            // which the head is released and the window restarts with zero bytes.
            int waitTime = Math.Min(deltaMillis, MaxSleepTime);
            logger.VerboseFormat(
                "{0} pacing network traffic, total: {1:F1}kb, allowed: {2:F1}kb/s, pace delay: {3:F1}s", 
                this.name, totalBytes/KB, MaxAllowedThroughput/KB, waitTime);

            // Reports the wait to the sensor as idle time.
            bandwidthSensor.SampleIdle(waitTime);

            pendingPaceFinish = now + TimeSpan.FromMilliseconds(waitTime);
            timer.Reset(TimeSpan.FromMilliseconds(waitTime));
        }

        /// <summary>
        /// Callback when wait has completed.  Call the callback of the available items and continue executing as needed.
        /// </summary>
        /// <param name="timerObj">Timer object, should be the one
        /// that we created in the constructor</param>
        private void OnPaceWaitComplete(ITimer timerObj)
        {
            Queue<Action> completedCallbacks = new Queue<Action>();
            PendingPace packedPace;
            lock (padlock)
            {
                timerObj.Stop();
                // Restarts the window at the planned end of the wait with zero bytes, so the
                // released head's bytes are not counted again.
                ResetState(pendingPaceFinish, 0);
                if (executionQueue.Count == 0)
                {
                    return;
                }

                // Copying and clearing the queue makes the first re-paced entry take the normal
                // path in Pace instead of being queued again at once.
                packedPace = executionQueue.Dequeue(); // this is the last triggered event
                Queue<PendingPace> tempQueue = new Queue<PendingPace>(executionQueue);
                executionQueue.Clear();

                while (tempQueue.Count > 0) // potentially re-schedule more events
                {
                    PendingPace pendingPace = tempQueue.Dequeue();
                    // Pace takes padlock again on the same thread, which Monitor locks allow. Once
                    // one entry returns Pending and arms the timer, the entries after it see a
                    // non-empty queue and wait behind it.
                    AsyncPaceStatus paceStatus = Pace(pendingPace.bytes, pendingPace.callback);
                    if (paceStatus == AsyncPaceStatus.Completed)
                    {
                        // add it to the queue for callback outside of the lock
                        completedCallbacks.Enqueue(pendingPace.callback);
                    }
                }
            }
            // The head's callback runs first and the immediately completed ones follow in queue
            // order; when the timer triggers this, all of them run after padlock is released.
            packedPace.callback();
            foreach (Action action in completedCallbacks)
            {
                action();
            }
        }

        /// <summary>
        /// Perform a pace state reset
        /// </summary>
        /// <param name="now">the time representing now</param>
        private void ResetState(DateTime now, long bytes)
        {
            paceStart = now;
            totalBytes = bytes;
        }

        #endregion Private methods

        public void Dispose()
        {
            lock (padlock)
            {
                // The setter clears the window, and with no limit every entry re-paced by the
                // flush below completes at once.
                MaxAllowedThroughput = Double.PositiveInfinity;
                logger.VerboseFormat("Disposing {0} rate limiter.", name);
                // Releases all queued callbacks; here they run while Dispose still holds padlock.
                this.OnPaceWaitComplete(timer);
                logger.VerboseFormat("{0} execution queue length: {1}", name, executionQueue.Count);
                timer.Dispose();
            }
        }

        /// <summary>
        /// Counts AddObserved calls minus RemoveObserved calls; ReportTotalObserved returns the
        /// current difference.
        /// </summary>
        public void AddObserved()
        {
            ++this.numOfObserved;
        }

        public void RemoveObserved()
        {
            --this.numOfObserved;
        }

        public int ReportTotalObserved()
        {
            return this.numOfObserved;
        }
    }
}
