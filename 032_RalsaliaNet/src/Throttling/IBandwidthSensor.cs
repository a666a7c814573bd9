namespace Ralsalia.Net.Throttling
{
    /// <summary>
    /// Sample and SampleIdle together give the time base for the average, so idle periods lower the
    /// average throughput.
    /// </summary>
    public interface IBandwidthSensor
    {
        /// <summary>
        /// Reports a data transfer to the sensor
        /// </summary>
        /// <param name="bytes">The number of bytes transferred</param>
        void Sample(long bytes);

        /// <summary>
        /// Reports an idle time (where no data was transferred) to the sensor
        /// </summary>
        /// <param name="idleMs">The idle time in milliseconds</param>
        void SampleIdle(long idleMs);

        /// <summary>
        /// Gets the the average throughput sampled by this sensor
        /// </summary>
        /// <returns>The average throughput in b/s</returns>
        double GetAverageThroughput();

        /// <summary>
        /// Gets the the peak throughput sampled by this sensor
        /// </summary>
        /// <returns>The peak throughput in b/s</returns>
        double GetPeakThroughput();
    }
}
