/*
 * Polls a function until it returns an expected value or a timeout in milliseconds passes,
 * sleeping pollInterval milliseconds between calls. The bool overloads pass true as the expected
 * value, and the out-parameter variants also return the last call's second output. All share
 * ShouldRetry, which measures wall-clock time from the first call.
 */
using System;
using System.Threading;

using Ralsalia.Common.Logger;

namespace Ralsalia.Desktop.Common
{
    public static class Timeouts
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(Timeouts));

        public delegate T1 ReturningValuePredicate<T1, T2>(out T2 t2);

        public static T1 WaitForExpected<T1>(Func<T1> func, T1 expectedResult, int pollInterval, int timeout)
        {
            logger.TraceFormat("WaitForExpected(pollInterval={0}, timeout={1})", pollInterval, timeout);
            T1 retval;
            var startTime = DateTime.Now;

            // The function always runs at least once and its last result is returned even if it
            // never matched; timeout 1000 with interval 100 gives roughly ten calls, timeout 0
            // exactly one.
            while(!Equals(retval = func(), expectedResult) && ShouldRetry(startTime, timeout))
            {
                Thread.Sleep(pollInterval);
            }

            return retval;
        }

        public static T1 WaitForExpectedReturn<T1,T2>(ReturningValuePredicate<T1, T2> func, T1 expectedResult, int pollInterval, int timeout, out T2 result2)
        {
            logger.TraceFormat("WaitForExpectedReturn(pollInterval={0}, timeout={1})", pollInterval, timeout);
            T1 retval;
            var startTime = DateTime.Now;

            while(!Equals(retval = func(out result2), expectedResult) && ShouldRetry(startTime, timeout))
            {
                Thread.Sleep(pollInterval);
            }
            return retval;
        }

        public static bool WaitFor(Func<bool> predicate, int pollInterval, int timeout)
        {
            return WaitForExpected(predicate, true, pollInterval, timeout);
        }

        public static bool WaitForReturn<T2>(ReturningValuePredicate<bool, T2> predicate, int pollInterval, int timeout, out T2 result)
        {
            return WaitForExpectedReturn(predicate, true, pollInterval, timeout, out result);
        }

        private static bool ShouldRetry(DateTime startTime, int timeout)
        {
            var now = DateTime.Now;
            return (now - startTime).TotalMilliseconds < timeout;
        }
    }
}
