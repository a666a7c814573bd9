namespace Ralsalia.Server.Common.Dedup
{
    /// <summary>
    /// Determine whether dedup pause can be issued
    /// </summary>
    public interface IThrottleEnforcer
    {
        /// <summary>
        /// Returns nothing, so any throttling happens inside the call itself.
        /// </summary>
        void ThrottleIfNeeded();
    }
}
