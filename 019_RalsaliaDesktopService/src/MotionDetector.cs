/*
 * Decides whether the machine is busy, based on recent user input or, when enabled, a disk queue
 * length above a threshold. A worker thread runs CheckInputActivity with an interval argument of
 * 5000. Each run stores the last-input tick count from the notifier, samples the disk counter, and
 * fires a one-shot idle callback once input has been quiet longer than the configured idle time.
 * IsActive only reads the values those runs stored. The idle time and threshold are re-read from
 * configuration on every use.
 */
using System;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
    public class MotionDetector : IMotionDetector
    {
        public const string DiskCounterCategory = "PhysicalDisk";
        public const string DiskCounterCounter = "Avg. Disk Queue Length";
        public const string DiskCounterInstance = "_Total";
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(MotionDetector));
        private IWorkerThread workerThread;
        private Action onInputIdleAction;
        private Notification.INotifier safeNotifier;
        private volatile int lastInputTickCount;

        private IPerformanceCounter diskCounter;
        private bool diskActive;

        public MotionDetector()
        {
            safeNotifier = T.Self.GetSafeNotifier();
            SafeCreatePerformaceCounter();

            StartWorkerThread();
        }

        private int IdleTimeMs
        {
            get { return T.Self.GetConfiguration().GetConfigInt("throttleUserIdleTime"); }
        }

        private float DiskQueueThreshold
        {
            get { return (float)T.Self.GetConfiguration().GetConfigDouble("throttleDiskQueueThreshold"); }
        }

        private bool DiskQueueThresholdEnabled
        {
            get { return T.Self.GetConfiguration().GetConfigBool("throttleDiskQueueEnabled"); }
        }

        private void StartWorkerThread()
        {
            workerThread = T.Self.CreateWorkerThread(CheckInputActivity, 5000);
        }

        private bool IsActiveByInput()
        {
            // An idle time of 0 turns the input check off: input never counts as activity, so a
            // registered idle callback fires on the next run.
            if (IdleTimeMs == 0)
            {
                return false;
            }
            var currentTickCount = T.Self.GetTickCount();
			int delta = Delta(currentTickCount, lastInputTickCount);
			// Example: with an idle time of 60000, a current tick of 1000000 and a last input at
			// 950000, the delta is 50000, which is within the limit, so input counts as active.
			return delta <= IdleTimeMs;
		}

        /// <summary>
        /// Returns the elapsed ticks between two readings of a counter treated as unsigned 32-bit.
        /// When current exceeds old, the plain difference is returned. Otherwise the signed
        /// expression is used: current 5 and old 0xFFFFFFFA give 10, and equal readings give -1,
        /// which counts as active.
        /// </summary>
        private static int Delta(int x, int y)
        {
            uint current = (uint)x;
            uint old = (uint)y;
            if (current > old)
            {
                return (int)(current - old);
            }
            else
            {
                return -1 - (int)old + (int)current;
            }
        }

        public bool IsActive()
        {
            return IsActiveByInput() || IsDiskActive();
		}

        /// <summary>
        /// Register a callback for a single InputIdle event
        /// </summary>
        /// <remarks>
        /// The callback is triggered when the interval since last user input is greater than <see cref="IdleTimeMs"/>
        /// This function is not thread safe! expect only to have one consumer.
        /// Overrode previously registered callbacks.
        /// </remarks>
        /// <param name="callback">Callback to be called on InputIdle event</param>
        public void RegisterOnInputIdle(Action callback)
        {
            onInputIdleAction = callback;
        }

        public void Abort(bool graceful)
        {
            logger.TraceFormat("Abort MotionDetector - graceful {0}", graceful);
            workerThread.Abort(graceful);
            logger.TraceFormat("Abort MotionDetector Finished");
        }

        public void CheckInputActivity()
        {
            // Query the counter
            // No need for synchronization as 32-bit word is atomic.
            lastInputTickCount = safeNotifier.GetLastInputTickCount();
            logger.VerboseFormat("CheckInputActivity: Last input tick count is {0}",lastInputTickCount);

            // Also check disk activity
            SafeCheckDiskActive();

            // Trigger input-idle callback, if needed
            if (onInputIdleAction == null)
            {
                return;
            }
            // The callback fires only once: it is cleared after running, and RegisterOnInputIdle
            // must be called again for another. Disk activity does not hold it back.
            if (!IsActiveByInput())
            {
                onInputIdleAction.Invoke();
                onInputIdleAction = null;
            }
        }

        private void SafeCreatePerformaceCounter()
        {
            try
            {
                // The enabled flag is read only here, at construction. Turning it on later leaves
                // diskCounter null, as does a failed create, and disk activity then always reads
                // false.
                if (! DiskQueueThresholdEnabled)
                    return;
                diskCounter = T.Self.CreatePerformanceCounter(DiskCounterCategory, DiskCounterCounter, DiskCounterInstance);
            }
            catch (Exception e)
            {
                logger.WarnFormat("Error creating Disk Performance Counter: {0}",e.Message);
                logger.VerboseFormat("{0}", e.ToString());
            }
        }

        private void SafeCheckDiskActive()
        {
            try
            {
                CheckDiskActive();
            }
            catch (Exception e)
            {
                logger.TraceFormat("Error checking if Disk Active {0}", e.Message);
                logger.VerboseFormat("{0}", e.ToString());
            }
        }

        private bool IsDiskActive()
        {
            return diskActive;
        }

        private void CheckDiskActive()
        {
            if (diskCounter == null)
            {
                diskActive = false;
                return;
            }
                
            // Example: a threshold of 2.0 and a sample of 3.5 mark the disk active until a later
            // sample is at or below 2.0. If NextValue throws, SafeCheckDiskActive logs it and
            // diskActive keeps its previous value.
            float diskQueue = diskCounter.NextValue();
            diskActive = diskQueue > DiskQueueThreshold;
            if (diskActive)
            {
                logger.TraceFormat("Disk queue threshold exceeded. value {0}, threshold {1}", diskQueue,
                                       DiskQueueThreshold);
            }
            logger.VerboseFormat("Disk queue value {0}, threshold {1}", diskQueue,DiskQueueThreshold);
        }
    }
}
