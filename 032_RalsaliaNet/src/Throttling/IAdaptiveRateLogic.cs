namespace Ralsalia.Net.Throttling
{
    /// <summary>
    /// Turns RTT and bandwidth samples into a target send rate in b/s. ReportBase sets the
    /// baselines and ReportState feeds in the ongoing measurements.
    /// </summary>
    public interface IAdaptiveRateLogic
    {
        /// <summary>
        /// The current RTT baseline that is used by the rate logic
        /// </summary>
        double CurrentBaseRtt { get; }

        /// <summary>
        /// The current bandwidth baseline that is used by the rate logic
        /// </summary>
        double CurrentBaseBandwidth { get; }

        /// <summary>
        /// Reports the given RTT and bandwidth samples back to the rate logic.
        /// </summary>
        /// <param name="rtt">The measured RTT.</param>
        /// <param name="bandwidth">The measured bandwidth.</param>
        void ReportBase(double rtt, double bandwidth);

        /// <summary>
        /// Reports the given RTT and transfer print samples back to the rate logic.
        /// </summary>
        /// <param name="probeRtt">The measured probe RTT.</param>
        /// <param name="avgTransfer">The measured transfer rate.</param>
        void ReportState(double probeRtt, double avgTransfer);

        /// <summary>
        /// Determines if the logic considers the current connection a LAN connection
        /// </summary>
        /// <returns>True if the logic considers the link a LAN link</returns>
        bool IsLan();

        /// <summary>
        /// Gets the rate that the rate logic currently sets.
        /// </summary>
        /// <returns>The currently set rate in b/s.</returns>
        double GetRate();

        /// <summary>
        /// Resets the rate logic to its initial state.
        /// </summary>
        void Reset();
    }
}
