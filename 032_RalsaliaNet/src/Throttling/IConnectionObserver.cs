namespace Ralsalia.Net.Throttling
{
    /// <summary>
    /// Counts live sessions. Every AddObserved must be matched by a RemoveObserved, or the total
    /// drifts.
    /// </summary>
    public interface IConnectionObserver
    {
        /// <summary>
        /// Reports to the instance that a new sessionis added.
        /// </summary>
        void AddObserved();

        /// <summary>
        /// Reports to the instance that a session was closed.
        /// </summary>
        void RemoveObserved();

        /// <summary>
        /// Gets the number of all session registered to this instance
        /// </summary>
        /// <returns>The number of all registered sessions</returns>
        int ReportTotalObserved();
    }
}
