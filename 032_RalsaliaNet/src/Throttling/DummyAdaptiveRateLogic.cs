namespace Ralsalia.Net.Throttling
{
    /// <summary>
    ///     Dummy adaptive rate logic, which does not impose any throttling
    /// </summary>
    public class DummyAdaptiveRateLogic : IAdaptiveRateLogic
    {
        #region IAdaptiveRateLogic Members

        /// <summary>
        ///     Current base latency value
        /// </summary>
        public double CurrentBaseRtt { get; set; }


        /// <summary>
        ///     Current base bandwidth value
        /// </summary>
        public double CurrentBaseBandwidth { get; set; }


        /// <summary>
        ///     Base reporting: Baseline latency and bandwidth measured in normal (unthrottled) operation
        /// </summary>
        /// <param name="rtt">Round trip time</param>
        /// <param name="bandwidth">Bandwidth</param>
        public void ReportBase(double rtt, double bandwidth)
        {
            // Stored as given, with no range check.
            CurrentBaseRtt = rtt;
            CurrentBaseBandwidth = bandwidth;
        }


        /// <summary>
        ///     Probe RTT reporting: Latency probe result measured in throttled operation
        ///     Average transfer speed report : Average transfer speed for a transfer rate of a single operation
        /// </summary>
        /// <param name="probeRtt">RTT of latency probe</param>
        /// <param name="avgTransfer">Average transfer speed</param>
        public void ReportState(double probeRtt, double avgTransfer)
        {
            // The probe result overwrites the baseline RTT, so CurrentBaseRtt afterwards holds the
            // latest probe value rather than the one passed to ReportBase.
            CurrentBaseRtt = probeRtt;
        }


        /// <summary>
        ///     LAN detection
        /// </summary>
        /// <returns>Always true: the client is treated as being on a fast connection</returns>
        public bool IsLan()
        {
            return true;
        }


        /// <summary>
        ///     Rate reporting
        /// </summary>
        /// <returns>
        ///     Always returns positive infinity, meaning no throttling
        /// </returns>
        public double GetRate()
        {
            // No limit is imposed: any finite size divided by this rate is 0, e.g. 1000 / infinity
            // = 0.
            return double.PositiveInfinity;
        }

        #endregion

        /// <summary>
        ///     Default constructor, initially reset state of this adaptive rate logic
        /// </summary>
        public DummyAdaptiveRateLogic()
        {
            // Reset sets the starting state, so a new and a reused instance begin alike.
            Reset();
        }


        /// <summary>
        ///     Resets this instance for reuse
        /// </summary>
        public void Reset()
        {
            CurrentBaseRtt = 0;
            // Unlimited bandwidth matches GetRate until ReportBase stores a measured value.
            CurrentBaseBandwidth = double.PositiveInfinity;
        }
    }
}
