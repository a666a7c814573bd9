/*
 * Counts calls with an atomic increment, so only the first call to IsFirstTime returns true; every
 * later call returns false and logs the running count.
 */
using System.Threading;
using Ralsalia.Common.Logger;

namespace Ralsalia.Agent.Handlers
{
    public class OneTimeCounter
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(OneTimeCounter));
        private int count;

        public bool IsFirstTime()
        {
            int c = Interlocked.Increment(ref count);

            if (c > 1)
            {
                logger.DebugFormat("Invoke was called on an action more than once ({0} times)", c);
                return false;
            }

            return true;
        }

        public bool WasCalled()
        {
            // Becomes true after the first IsFirstTime call and stays true, even when later calls
            // return false.
            return (count != 0);
        }
    }
}
