using System;

namespace Ralsalia.Desktop.Common
{
    /// <summary>
    /// This interface encapsulate Monitor.Wait and Monitor.Pulse
    /// </summary>
    public interface ISynchronizer : IDisposable
    {
        /// <summary>
        /// Returns false if msecs elapses without a Pulse.
        /// </summary>
        bool Wait(Int32 msecs);
        void Pulse();
    }
}
