/*
 * Tracks how many bytes of a configured budget are in use, granting or denying allocation requests
 * and mirroring the totals into shared statistics counters. The fake counter grants every request
 * and records nothing.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Stat;

namespace Ralsalia.Net {
    public class FakeMemoryCounter : IMemoryCounter {
        public bool RequestAlloc(long count) {
            return true;
        }

        public void Free(long count) {
        }
    }

    public class MemoryCounter : IMemoryCounter {
        private static readonly StatManager<CounterNames> statMgr = StatManager<CounterNames>.Instance;

        private long totalAllocated;

        public bool RequestAlloc(long count) {
            lock (this) {
                statMgr.Increment(CounterNames.MemoryCounterTotalAllocationRequests);

                // Read on every request, so a changed blockDiffMaxMemory setting applies from the
                // next call onward.
                long maxMemory = ConfigEnvironment.GetConfigNumericLong("blockDiffMaxMemory", 2147483648L);
                long newTotal = totalAllocated + count;
                // A denied request leaves the total unchanged. For example, with the default limit
                // of 2147483648, 2000000000 already in use and a request for 200000000, the new
                // total of 2200000000 is over the limit.
                if (newTotal > maxMemory) {
                    statMgr.Increment(CounterNames.MemoryCounterDeniedAllocationCount);
                    return false;
                }

                totalAllocated = newTotal;

                statMgr.Add(CounterNames.MemoryCounterUsedBytes, count);
                statMgr.Increment(CounterNames.MemoryCounterAllocationCount);
                return true;
            }
        }

        /// <summary>
        /// Not checked against what was granted, so callers must free exactly the counts they were
        /// given.
        /// </summary>
        public void Free(long count) {
            lock (this) {
                totalAllocated -= count;
                statMgr.Subtract(CounterNames.MemoryCounterUsedBytes, count);
                statMgr.Decrement(CounterNames.MemoryCounterAllocationCount);
            }
        }
    }

    public class NotEnoughMemoryException : Exception {
        /// <summary>
        /// Reads the same setting as RequestAlloc, so the message shows the limit in force when the
        /// exception is built.
        /// </summary>
        public NotEnoughMemoryException(long memoryRequired)
            : base(
                String.Format("There is not enough memory for the requested operation: required {0} bytes, limit is {1} bytes",
                    StringUtils.FormatNumber(memoryRequired),
                    StringUtils.FormatNumber(
                        ConfigEnvironment.GetConfigNumericLong("blockDiffMaxMemory", 2147483648L)))) {
        }
    }
}
