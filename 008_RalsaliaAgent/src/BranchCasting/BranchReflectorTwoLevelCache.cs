/*
 * Combines a disk cache and a VSS-based cache behind one cache interface. Lookups and reads try
 * the disk cache first and fall back to the VSS cache. New files and the size limit belong to the
 * disk cache, while readiness, removal and rebuild requests belong to the VSS cache. Either level
 * may be passed as null and is then replaced by an empty cache.
 */
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Agent.BranchCasting
{
    public class BranchReflectorTwoLevelCache : IBranchReflectorCache
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(BranchReflectorTwoLevelCache));

        private readonly IBranchReflectorCache diskBasedCache;
        private readonly IBranchReflectorCache vssBasedCache;

        public BranchReflectorTwoLevelCache(IBranchReflectorCache diskBasedCache, IBranchReflectorCache vssBasedCache)
        {
            this.diskBasedCache = diskBasedCache ?? new EmptyBranchReflectorCache();
            this.vssBasedCache = vssBasedCache ?? new EmptyBranchReflectorCache();
        }

        public long MaxSize { get { return diskBasedCache.MaxSize; } set { diskBasedCache.MaxSize = value; } }

        public bool IsInCache(Signature signature)
        {
            return diskBasedCache.IsInCache(signature) || vssBasedCache.IsInCache(signature);
        }

        /// <summary>
        /// Readiness reflects the VSS level only.
        /// </summary>
        public bool CacheReady { get { return vssBasedCache.CacheReady; } }

        public void Load()
        {
            diskBasedCache.Load();
            vssBasedCache.Load();
        }

        public void Unload()
        {
            diskBasedCache.Unload();
            vssBasedCache.Unload();
        }

        public void Clear()
        {
            diskBasedCache.Clear();
            vssBasedCache.Clear();
        }

        public IFileStream OpenFileRead(Signature signature)
        {
            logger.TraceFormat("Open file {0} requested", signature);
            // A null from the disk level means the file is not there and triggers the VSS lookup.
            var stream = diskBasedCache.OpenFileRead(signature);
            if (stream == null)
            {
                return vssBasedCache.OpenFileRead(signature);
            }
            return stream;
        }

        public void RemoveFileFromCache(Signature signature)
        {
            // Entries are removed from the VSS level only; the disk level is left as is.
            vssBasedCache.RemoveFileFromCache(signature);
        }

        public void RequestCacheRebuild(bool requestLightScan)
        {
            vssBasedCache.RequestCacheRebuild(requestLightScan);
        }

        public IBranchReflectorCacheWriter AddFile(string originalPath)
        {
            return diskBasedCache.AddFile(originalPath);
        }
    }
}
