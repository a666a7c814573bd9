namespace Ralsalia.Net.Throttling
{
    /// <summary>
    /// Probe results are reported in seconds and bytes/s, while the rate limiters work in b/s, so
    /// convert when passing values between them.
    /// </summary>
    public interface INetShaper
    {
        /// <summary>
        /// Enables or disables the net shaper functionality.
        /// </summary>
        bool Enabled { get; set; }
        
        /// <summary>
        /// Gets or sets the probe period, which is the minimum amount of time in seconds to wait between two
        /// consecutive base probing request.
        /// </summary>
        long ProbePeriod { get; set; }

        /// <summary>
        /// Use this method to start the net shaper custom logic for a specific channel.
        /// </summary>
        /// <param name="channel">The channel to be handled by the net shaper</param>
        void Start(IRemoteChannel channel);

        /// <summary>
        /// Use this method to stop the net shaper custom logic.
        /// </summary>
        void Stop();

        /// <summary>
        /// Gets the latest RTT measured by the net shaper algorithm.
        /// </summary>
        /// <returns>The RTT in seconds</returns>
        double GetRtt();

        /// <summary>
        /// Gets the latest bandwidth measured by the net shaper algorithm.
        /// </summary>
        /// <returns>The bandwidth in bytes/s</returns>
        double GetBandwidth();
    }
}
