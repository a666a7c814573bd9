namespace Ralsalia.Net.Throttling
{
    /// <summary>
    /// This class wraps no actual shaper
    /// An implementation of netshaper that is used 
    /// in case that the underlying os does'n have any
    /// network shaper or it's netshaper is disabled and
    /// has no effect on network.
    /// </summary>
    /// <example>
    /// A case where the underlying operating system doesn't have any
    /// network shaper is linux kernels of version &lt;=2.6.9 
    /// </example>
    public class DummyNetShaper : INetShaper
    {
        public DummyNetShaper()
        {
        }

        /// <summary>
        /// BackChannel events are fired if and only if Enabled is true.
        /// </summary>
        public bool Enabled
        {
            // Always false, so no BackChannel events are ever fired. Assignments are ignored.
            get { return false; }
            set { }
        }

        public long ProbePeriod
        {
            get
            {
                // Zero in every case, and setting it has no effect.
                return 0;
            }
            set
            {
            }
        }

        /// <summary>
        /// Nothing is started, so Stop needs nothing to undo.
        /// </summary>
        public void Start(IRemoteChannel channel)
        {
        }

        public void Stop()
        {
        }

        public double GetRtt()
        {
            // 0.0 in every case. Callers get no real measurement from this shaper.
            return 0.0d;
        }

        public double GetBandwidth()
        {
            return 0.0d;
        }
    }
}
