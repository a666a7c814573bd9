using System;

namespace Ralsalia.Agent
{
    /// <summary>
    /// Specify the event arguments for a resume-from-sleep event.
    /// </summary>
    public class WakeupArgs : EventArgs
    {
        /// <summary>
        /// The description passed in is exposed read-only, so handlers can read what woke the
        /// agent.
        /// </summary>
        public WakeupArgs(string description)
        {
            Description = description;
        }

        public string Description { get; private set; }
    }

    /// <summary>
    /// Specify the event arguments for a system report generation event.
    /// </summary>
    public class CollectSysreportArgs : EventArgs
    {
        /// <summary>
        /// The token passed in is exposed read-only, and it is fixed once the event arguments are
        /// built.
        /// </summary>
        public CollectSysreportArgs(long sysreportToken)
        {
            SysreportToken = sysreportToken;
        }

        public long SysreportToken { get; private set; }
    }
}
