using System;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem.Statistics;
using Ralsalia.Server.Common.Volumes;

namespace Ralsalia.Server.Common.FileSystem
{
    /// <summary>
    /// Changes the reference counts in the SIS entries' headers at once, one by one; nothing is
    /// held back, so a flush has nothing to write.
    /// </summary>
    public class RefCountUpdater : RefCountUpdaterBase, IRefCountUpdater
    {
        public RefCountUpdater(IFileSystem baseFileSystem, IServerCommonEnvironment serverCommonEnvironment,
                               IPersistentSisEntriesCache gen2Cache, IDedupVolumeStat dedupVolumeStat)
            : this(baseFileSystem, serverCommonEnvironment, gen2Cache, dedupVolumeStat, new Volume())
        {
        }

        public RefCountUpdater(IFileSystem baseFileSystem, IServerCommonEnvironment serverCommonEnvironment,
                               IPersistentSisEntriesCache gen2Cache, IDedupVolumeStat dedupVolumeStat, Volume volume)
            : base(baseFileSystem, serverCommonEnvironment, gen2Cache, dedupVolumeStat, volume)
        {
        }

        public void IncrementRefCount(Signature signature, SisHeader.ContextHint context)
        {
            IncrementRefCount(signature, 1, context, true);
        }

        public bool TryIncrementRefCount(Signature signature, SisHeader.ContextHint context)
        {
            return IncrementRefCount(signature, 1, context, false);
        }

        public void DecrementRefCount(Signature signature)
        {
            DecrementRefCount(signature, 1, true);
        }

        public void ForceFlush(Action completionCallback)
        {
            completionCallback();
        }

        public bool TryRecoverAfterError()
        {
            return true;
        }

        public void Dispose()
        {
        }
    }
}
