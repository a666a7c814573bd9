namespace Ralsalia.Server.Server.Database
{
    internal class StatisticsInfo
    {
        public StatisticsInfo()
        {
            // Starts a fresh period at construction: zero bytes, flush time set to now.
            Reset();
        }

        /// <summary>
        /// Reset the statistics info counters to their defaults.
        /// </summary>
        public void Reset()
        {
            ByteCountSum = 0;
            // Local clock time, not UTC.
            LastFlushTime = System.DateTime.Now;
        }
        public long ByteCountSum { get; set; }
        public System.DateTime LastFlushTime { get; set; }
    }
}
