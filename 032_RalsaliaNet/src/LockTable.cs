/*
 * Coordinates many independent group locks with one exclusive global lock. A group lock is granted
 * only while no global lock is pending or held, and numActiveGroups counts the callers that have
 * passed that gate. A global lock first sets a pending flag to stop new group takers, then waits
 * for that count to reach zero. Each returned ILock releases its lock on Dispose, and every wait
 * gives up with a TimeoutException after MaxWaitTimeout.
 */
using System;
using System.Threading;
using Ralsalia.Common;

namespace Ralsalia.Net {
    public class LockTable : ILockTable {
        /// <summary>
        /// In milliseconds, so each single wait is capped at 60 seconds; a waiter that is woken and
        /// then has to wait again starts a fresh 60 seconds.
        /// </summary>
        public const int MaxWaitTimeout = 60000;

        private readonly object globalLock;
        private bool preGlobalCriticalSection;
        private bool inGlobalCriticalSection;
        /// <summary>
        /// Changed through Interlocked because releases decrement it while holding only a group's
        /// Padlock, not globalLock.
        /// </summary>
        private long numActiveGroups;

        private readonly GroupLockStatus[] lockedGroups;

        public LockTable(int groupBits) {
            globalLock = new object();
            preGlobalCriticalSection = false;
            inGlobalCriticalSection = false;
            numActiveGroups = 0;

            // groupBits sets the table size: 4 gives 16 groups, and a caller's group must then be
            // in 0 to 15.
            lockedGroups = new GroupLockStatus[1 << groupBits];
            for (int i = 0; i < lockedGroups.Length; i++) {
                var gstatus = new GroupLockStatus();
                gstatus.Padlock = new object();
                gstatus.Locked = false;
                lockedGroups[i] = gstatus;
            }
        }

        /// <summary>
        /// A struct stored in an array: Locked is always written through lockedGroups[group], which
        /// changes the array element itself; a copy held in a local would leave the table
        /// unchanged.
        /// </summary>
        private struct GroupLockStatus {
            public bool Locked;
            public object Padlock;
        }

        public ILock TakeGroupLock(int group) {
            ILock result;

            lock (globalLock) {
                while (preGlobalCriticalSection || inGlobalCriticalSection) {
                    if (!Monitor.Wait(globalLock, MaxWaitTimeout)) {
                        ThrowTimeoutException();
                    }
                }
                // Counted before the group wait, so a global taker also waits for callers still
                // queued on a busy group.
                Interlocked.Increment(ref numActiveGroups);
            }

            lock (lockedGroups[group].Padlock) {
                while (lockedGroups[group].Locked) {
                    bool timeoutOccurred = !Monitor.Wait(lockedGroups[group].Padlock, MaxWaitTimeout);
                    if (timeoutOccurred) {
                        // Undoes the count taken above, so a pending global lock is not held up by
                        // a caller that gave up.
                        Interlocked.Decrement(ref numActiveGroups);
                        ThrowTimeoutException();
                    }
                }

                lockedGroups[group].Locked = true;
                result = new GroupLock(this, group);
            }
            return result;
        }

        private void ReturnGroupLock(int group) {
            long remainingGroups;
            lock (lockedGroups[group].Padlock) {
                lockedGroups[group].Locked = false;
                remainingGroups = Interlocked.Decrement(ref numActiveGroups);
                // PulseAll wakes every waiter on this group; each rechecks Locked in its loop, and
                // only one of them gets the lock.
                Pulse(lockedGroups[group].Padlock);
            }

            // Only the release that drops the count to zero wakes the global waiters, which is the
            // condition TryToTakeGlobalLock waits for.
            if (remainingGroups == 0) {
                lock (globalLock) {
                    Pulse(globalLock);
                }
            }
        }

        public ILock TryToTakeGlobalLock() {
            ILock result;
            lock (globalLock) {
                // The flag stays set while the global lock is held and is cleared only on release,
                // so a second caller gets null both while the first is waiting and while it holds
                // the lock.
                if (preGlobalCriticalSection) {
                    return null;
                }

                preGlobalCriticalSection = true;
                while (inGlobalCriticalSection || Interlocked.Read(ref numActiveGroups) > 0) {
                    // On timeout the pending flag is cleared, so group takers are not blocked
                    // after this caller gives up.
                    if (!Monitor.Wait(globalLock, MaxWaitTimeout)) {
                        preGlobalCriticalSection = false;
                        ThrowTimeoutException();
                    }
                }
                inGlobalCriticalSection = true;
                result = new GlobalLock(this);
            }
            return result;
        }

        private void ReturnGlobalLock() {
            lock (globalLock) {
                if (!inGlobalCriticalSection) {
                    throw new ApplicationException("Was never in global critical section");
                }

                inGlobalCriticalSection = false;
                // Both flags are cleared together, and PulseAll wakes the group takers waiting at
                // the gate.
                preGlobalCriticalSection = false;
                Pulse(globalLock);
            }
        }

        private class GlobalLock : ILock {
            private readonly LockTable parentTable;
            private bool disposed;

            public GlobalLock(LockTable parentTable) {
                this.parentTable = parentTable;
                disposed = false;
            }

            /// <summary>
            /// The disposed flag makes a second Dispose a no-op, so the lock is returned only once.
            /// </summary>
            public void Dispose() {
                if (!disposed) {
                    parentTable.ReturnGlobalLock();
                    disposed = true;
                }
            }
        }

        private class GroupLock : ILock {
            private readonly LockTable parentTable;
            private readonly int groupId;
            private bool disposed;

            public GroupLock(LockTable parentTable, int groupId) {
                this.parentTable = parentTable;
                this.groupId = groupId;
                disposed = false;
            }

            public void Dispose() {
                if (!disposed) {
                    parentTable.ReturnGroupLock(groupId);
                    disposed = true;
                }
            }
        }

        private void ThrowTimeoutException() {
            throw new TimeoutException(string.Format("Waited for too long - possible deadlock detected, timeout is {0} ms", StringUtils.FormatNumber(MaxWaitTimeout)));
        }

        private static void Pulse(object obj) {
            Monitor.PulseAll(obj);
        }
    }
}
