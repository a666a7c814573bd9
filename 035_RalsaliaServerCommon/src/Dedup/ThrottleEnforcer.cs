using System.Threading;
using Ralsalia.Common.ConfigEnvironments;

namespace Ralsalia.Server.Common.Dedup
{
    /// <summary>
    /// Paces dedup work on a volume (one enforcer a volume): every "serverThrottleDensity"-th call pauses for
    /// "serverThrottleDelay" milliseconds (no pause by default).
    /// </summary>
    public class ThrottleEnforcer : IThrottleEnforcer
    {
        private int calls;

        public void ThrottleIfNeeded()
        {
            int delay = ConfigEnvironment.GetConfigNumericInt(ConfigParameter.ServerThrottleDelay, 0);
            int density = ConfigEnvironment.GetConfigNumericInt(ConfigParameter.ServerThrottleDensity, 1);
            if (delay > 0 && Interlocked.Increment(ref calls) % System.Math.Max(density, 1) == 0)
            {
                Thread.Sleep(delay);
            }
        }
    }
}
