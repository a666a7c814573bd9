/*
 * A cache that never holds anything: lookups always miss, opening a file returns null, and removal
 * or rebuild requests do nothing. Because the constructor is private, the only instances are Ready
 * and NotReady, which differ solely in what CacheReady reports.
 */
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Common
{
    public class EmptyLocalFilesCache : ILocalFilesCache
    {
        private readonly bool cacheIsReady;

        public static readonly ILocalFilesCache Ready = new EmptyLocalFilesCache(true);
        public static readonly ILocalFilesCache NotReady = new EmptyLocalFilesCache(false);

        private EmptyLocalFilesCache(bool cacheIsReady)
        {
            this.cacheIsReady = cacheIsReady;
        }

        public bool IsInCache(Signature signature)
        {
            return false;
        }

        public IFileStream OpenFileRead(Signature signature)
        {
            return null;
        }

        public void RemoveFileFromCache(Signature signature)
        {
        }

        public bool CacheReady
        {
            get { return cacheIsReady; }
        }

        public void RequestCacheRebuild(bool requestLightScan)
        {
        }
    }
}
