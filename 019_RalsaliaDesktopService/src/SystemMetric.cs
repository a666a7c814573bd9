namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Indexes of GetSystemMetrics.
    /// </summary>
    public static class SystemMetric
    {
        /// <summary>
        /// Non-zero while the session is shutting down.
        /// </summary>
        public const int SM_SHUTTINGDOWN = 0x2000;
    }
}
