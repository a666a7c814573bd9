/*
 * Wraps an ILocalFilesCache and forwards each lookup, read, removal and rebuild request to it
 * unchanged, while its indexing step does no work and reports success. This lets a plain cache
 * stand where an indexed cache is expected.
 */
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Common
{
    public class EmptyIndexedLocalFilesCache : IIndexedLocalFilesCache
    {
        private readonly ILocalFilesCache underlyingCache;

        public EmptyIndexedLocalFilesCache(ILocalFilesCache underlyingCache)
        {
            this.underlyingCache = underlyingCache;
        }

        #region ILocalFilesCache Members

        public bool IsInCache(Signature signature)
        {
            return underlyingCache.IsInCache(signature);
        }

        public bool CacheReady
        {
            get { return underlyingCache.CacheReady; }
        }

        public IFileStream OpenFileRead(Signature signature)
        {
            return underlyingCache.OpenFileRead(signature);
        }

        public void RemoveFileFromCache(Signature signature)
        {
            underlyingCache.RemoveFileFromCache(signature);
        }

        public void RequestCacheRebuild(bool requestLightScan)
        {
            underlyingCache.RequestCacheRebuild(requestLightScan);
        }

        #endregion

        #region ILocalFilesCacheIndexer Members

        /// <summary>
        /// Returns true without reading newCacheSource or touching the wrapped cache, so no index
        /// is built.
        /// </summary>
        public bool InitiateIndexOnCache(ILocalStore newCacheSource)
        {
            return true;
        }

        #endregion
    }
}
