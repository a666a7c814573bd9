namespace Ralsalia.Net.Throttling
{
    /// <summary>
    /// Represents the status of a request to pace an IO operation
    /// </summary>
    public enum AsyncPaceStatus
    {
        /// <summary>
        /// The pacing already completed, throttling is not active at the moment.
        /// </summary>
        Completed,

        /// <summary>
        /// The pacing operation is currently active, a callback will be called after the all the allowed
        /// bytes are basically transferred.
        /// </summary>
        Pending,
    }
}
