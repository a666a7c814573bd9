namespace Ralsalia.Net.Transport
{
    /// <summary>
    /// Represents the callback called when a probe is completed to a specific endpoint.
    /// The RTT is in milliseconds, as NetShaper and the rate logic read it, and the bandwidth is in bytes/s. The callback is expected to
    /// be called in the main thread.
    /// </summary>
    /// <param name="rtt">The probing measures RTT in milliseconds</param>
    /// <param name="bandwidth">The measured bandwidth, in bytes/second</param>
    public delegate void OnProbeComplete(double rtt, double bandwidth);
}
