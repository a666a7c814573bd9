/*
 * Keeps a sliding window of the most recent desktop states and reports what share of that window
 * was anomalous. Record lazily reads the window size from configuration on its first call. It then
 * enqueues the new state, counts it if anomalous, and drops the oldest state once the queue
 * exceeds the size. The anomaly counter is raised on enqueue and lowered on dequeue, so it always
 * matches the queue contents and no scan is needed. The percentage is taken against the configured
 * capacity, not the current queue length.
 */
namespace Ralsalia.Desktop.Service
{
    using System;
    using System.Collections.Generic;
    using Ralsalia.Common.Logger;
    using Ralsalia.Desktop.Notification;

    public class BranchReflectorQueueOfStates
    {
        private const int SecondsInMinute = 60;
        private const int MsInSecond = 1000;

        private readonly ILogger logger = LogFactory.GetLogger(typeof(BranchReflectorQueueOfStates));

        /// <summary>
        /// Number of anomalous states currently in the queue, kept in step by AddNewStateToQueue
        /// and RemoveOldestState.
        /// </summary>
        private int numberOfAnomalousStates;

        private readonly Queue<Ralsalia.Common.SerializedObjects.DesktopState> queueOfStates;

        private int maxStatesRemembered;

        public BranchReflectorQueueOfStates()
        {
            this.numberOfAnomalousStates = 0;
            this.queueOfStates = new Queue<Ralsalia.Common.SerializedObjects.DesktopState>();
            // -1 marks the size as not yet read; InitializeMaxStatesRememberedIfNeeded replaces it
            // on the first Record, so configuration is not touched at construction.
            this.maxStatesRemembered = -1;
        }

        public void Record(Ralsalia.Common.SerializedObjects.DesktopState latestState)
        {
            this.InitializeMaxStatesRememberedIfNeeded();
            this.AddNewStateToQueue(latestState);

            // Only one state is added per call, so removing at most one keeps the queue at the
            // capacity once it is full.
            if (this.TooMuchStatesInQueue())
            {
                this.RemoveOldestState();
            }
        }

        private void InitializeMaxStatesRememberedIfNeeded()
        {
            if (this.maxStatesRemembered == -1)
            {
                this.maxStatesRemembered = this.CalculateMaxStatesInMonitoredInterval();
            }
        }

        private void AddNewStateToQueue(Ralsalia.Common.SerializedObjects.DesktopState latestState)
        {
            this.queueOfStates.Enqueue(latestState);
            if (IsStateAnomalous(latestState))
            {
                this.numberOfAnomalousStates++;
            }
        }

        private void RemoveOldestState()
        {
            var stateToRemove = this.queueOfStates.Dequeue();
            if (IsStateAnomalous(stateToRemove))
            {
                this.numberOfAnomalousStates--;
            }
        }

        public static bool IsStateAnomalous(Ralsalia.Common.SerializedObjects.DesktopState latestState)
        {
            return DesktopStateLore.IsBranchReflectorAnomalousState(latestState);
        }

        private bool TooMuchStatesInQueue()
        {
            return (this.queueOfStates.Count > this.maxStatesRemembered);
        }

        public int GetPercentOfTimeInAnomalousState()
        {
            try
            {
                double countAnomalous = this.numberOfAnomalousStates;
                // The denominator is the capacity even while the queue is still filling. For
                // example, 30 anomalous of 300 gives 10, and 1 of 300 gives 0.33, which truncates
                // to 0.
                double fraction = (countAnomalous / this.maxStatesRemembered) * 100;
                return (int)Math.Truncate(fraction);
            }
            catch (Exception exception)
            {
                this.logger.DebugFormat("Error getting percentage of anomalous branch reflector states. " + 
                    "numberOfAnomalousStates: {0}, maxStatesRemembered: {1}, Exception: {2}", 
                    this.numberOfAnomalousStates, this.maxStatesRemembered, exception);
                return 0;
            }
        }

        private int CalculateMaxStatesInMonitoredInterval()
        {
            // Integer arithmetic, multiplied before dividing. For example, 5 minutes at a 1000 ms
            // GUI interval gives 5*60*1000/1000 = 300 states. A zero GUI interval throws
            // DivideByZeroException.
            return this.MonitoredIntervalInMinutes() * SecondsInMinute * MsInSecond / this.GuiUpdateIntervalInMs();
        }

        private int MonitoredIntervalInMinutes()
        {
            return T.Self.GetConfiguration().GetConfigInt("branchReflectorAnomaliesMonitoredIntervalInMinutes");
        }

        private int GuiUpdateIntervalInMs()
        {
            return T.Self.GetConfiguration().GetConfigInt("GuiUpdateIntervalMs");
        }
    }
}
