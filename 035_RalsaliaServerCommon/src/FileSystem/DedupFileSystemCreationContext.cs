/*
 * Bundles everything needed to build a deduplicating file system: the volume, the underlying file
 * system, the server environment, a reference-count updater, and two SisGen2 caches, one for data
 * and one for metadata. Private setters mean the values are set once, by the constructor.
 */
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Volumes;

namespace Ralsalia.Server.Common.FileSystem
{
    public class DedupFileSystemCreationContext : IDedupFileSystemCreationContext
    {
        public Volume Volume { get; private set; }
        public IFileSystem FileSystem { get; private set; }
        public IServerCommonEnvironment ServerCommonEnvironment { get; private set; }
        public IRefCountUpdater RefCountUpdater { get; private set; }
        /// <summary>
        /// Both caches share one type, and the constructor takes the data cache before the meta
        /// cache, so swapping those two arguments would compile and cross them silently.
        /// </summary>
        public IPersistentSisEntriesCache SisGen2DataCache { get; private set; }
        public IPersistentSisEntriesCache SisGen2MetaCache { get; private set; }

        public DedupFileSystemCreationContext(Volume volume, IFileSystem fileSystem, IServerCommonEnvironment serverCommonEnvironment,
                                              IRefCountUpdater refCountUpdater, IPersistentSisEntriesCache sisGen2DataCache,
                                              IPersistentSisEntriesCache sisGen2MetaCache)
        {
            Volume = volume;
            FileSystem = fileSystem;
            ServerCommonEnvironment = serverCommonEnvironment;
            RefCountUpdater = refCountUpdater;
            SisGen2DataCache = sisGen2DataCache;
            SisGen2MetaCache = sisGen2MetaCache;
        }
    }
}
