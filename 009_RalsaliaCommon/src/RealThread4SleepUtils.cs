/*
 * One sleeper blocks the calling thread for the given milliseconds; the fake returns at once, so
 * waiting code runs without delay.
 */
using System.Threading;
using Ralsalia.Common.Logger;

namespace Ralsalia.Common
{
    public class RealThreadSleepUtils : IThreadSleepUtils
    {      
        public void Sleep(int millis)
        {
            Thread.Sleep(millis);
        }
    }

    public class FakeThreadSleepUtils : IThreadSleepUtils
    {
        public void Sleep(int millis)
        {
        }
    }
}
