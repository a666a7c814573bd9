using System;

namespace Ralsalia.Net
{
    /// <summary>
    /// A lock taken from an ILockTable; disposing it releases it.
    /// </summary>
    public interface ILock : IDisposable
    {
    }

    /// <summary>
    /// Locks of groups and a global lock that excludes all of them. TryToTakeGlobalLock returns
    /// null when another global request is already pending.
    /// </summary>
    public interface ILockTable
    {
        ILock TakeGroupLock(int group);

        ILock TryToTakeGlobalLock();
    }
}
