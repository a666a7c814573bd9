using System;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Operating limits of the service's own actions.
    /// </summary>
    public static class Operational
    {
        /// <summary>
        /// How long a self-upgrade waits for the installer bundle to quit.
        /// </summary>
        public static readonly TimeSpan SelfUpgradeTimeSpan = TimeSpan.FromMinutes(30);
    }
}
