/*
 * Tracks signed changes in counts of native resources (pinned objects, Win32 handles, find-file
 * handles and overlapped objects) and pushes them in batches to the process-wide stat manager.
 * Each Inc or Dec call atomically adjusts its own delta and then bumps a shared change count.
 * Every 1024th change triggers Flush, which callers may also invoke directly. Flush takes each
 * delta and resets it, then adds the values and their sum to the matching counters.
 */
using Ralsalia.Common.Stat;
using System.Threading;

namespace Ralsalia.Common.Win32Interop
{
    public class NativeStatistics
    {
        private const int FlushFrequency = 1024;

        private static readonly StatManager<CounterNames> statMgr = StatManager<CounterNames>.Instance;

        /// <summary>
        /// The deltas hold net changes since the last flush, so they can be negative when more
        /// objects were released than created.
        /// </summary>
        private long deltaPinnedObjects;
        private long deltaWin32Handles;
        private long deltaFindFileHandles;
        private long deltaOverlappedObjects;

        private int changes;

        public void IncPinnedObjects()
        {
            Increment(ref deltaPinnedObjects);
        }

        public void DecPinnedObjects()
        {
            Decrement(ref deltaPinnedObjects);
        }

        public void IncWin32Handles()
        {
            Increment(ref deltaWin32Handles);
        }

        public void DecWin32Handles()
        {
            Decrement(ref deltaWin32Handles);
        }

        public void IncFindFileHandles()
        {
            Increment(ref deltaFindFileHandles);
        }

        public void DecFindFileHandles()
        {
            Decrement(ref deltaFindFileHandles);
        }

        public void IncOverlappedObjects()
        {
            Increment(ref deltaOverlappedObjects);
        }

        public void DecOverlappedObjects()
        {
            Decrement(ref deltaOverlappedObjects);
        }

        private void Increment(ref long counter)
        {
            Interlocked.Increment(ref counter);
            FlushChangesWhenNeeded();
        }

        private void Decrement(ref long counter)
        {
            Interlocked.Decrement(ref counter);
            FlushChangesWhenNeeded();
        }

        private void FlushChangesWhenNeeded()
        {
            // The atomic increment hands each multiple of 1024 (the 1024th change, the 2048th, and
            // so on) to exactly one caller, so a batch is flushed once even under concurrency.
            if (Interlocked.Increment(ref changes) % FlushFrequency == 0)
            {
                Flush();
            }
        }

        public void Flush()
        {
            // Exchange reads and zeroes each delta in one step, so a change made by another thread
            // mid-flush lands in the fresh field and is sent by a later flush. The four exchanges
            // together are not one snapshot.
            long deltaPinnedObjectsCopy = Interlocked.Exchange(ref deltaPinnedObjects, 0);
            long deltaWin32HandlesCopy = Interlocked.Exchange(ref deltaWin32Handles, 0);
            long deltaFindFileHandlesCopy = Interlocked.Exchange(ref deltaFindFileHandles, 0);
            long deltaOverlappedObjectsCopy = Interlocked.Exchange(ref deltaOverlappedObjects, 0);

            // The aggregate counter gets the net sum; for example, +3 pinned objects and -1 Win32
            // handle add 2.
            long deltaTotal = deltaPinnedObjectsCopy + deltaWin32HandlesCopy + deltaFindFileHandlesCopy +
                              deltaOverlappedObjectsCopy;

            statMgr.Add(CounterNames.NativeObjects, deltaTotal);
            statMgr.Add(CounterNames.PinnedObjects, deltaPinnedObjectsCopy);
            statMgr.Add(CounterNames.Win32Handles, deltaWin32HandlesCopy);
            statMgr.Add(CounterNames.FindFileHandles, deltaFindFileHandlesCopy);
            statMgr.Add(CounterNames.OverlappedObjects, deltaOverlappedObjectsCopy);
        }
    }
}
