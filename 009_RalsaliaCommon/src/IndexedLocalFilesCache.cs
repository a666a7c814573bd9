/*
 * Indexes a local store by data signature so that files can be opened by signature rather than by
 * path. InitiateIndexOnCache walks the store's entries into a map from signature to path and then
 * marks the cache ready. Until a pass completes, IsInCache returns false and OpenFileRead returns
 * null. Each new pass marks the cache not ready again until it finishes. Entries with a null
 * signature or the encrypted file attribute are left out.
 */
using System.Collections.Generic;
using Ralsalia.Common.DataStructures.Utf8Dictionary;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Signatures;
using System;
using System.IO;

namespace Ralsalia.Common
{
    public class IndexedLocalFilesCache : IIndexedLocalFilesCache
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(IndexedLocalFilesCache));
        private readonly Dictionary<Signature, Utf8Key> reverseMap = new Dictionary<Signature, Utf8Key>();

        private ILocalStore cacheSource;
        private bool cacheFilledAndIndexed;

        public bool IsInCache(Signature signature)
        {
            // Returns false until an indexing pass completes, even if the map still holds the
            // signature from an earlier pass.
            return CacheReady && reverseMap.ContainsKey(signature);
        }

        public bool CacheReady
        {
            get
            {
                return this.cacheFilledAndIndexed;
            }
        }

        public IFileStream OpenFileRead(Signature signature)
        {
            logger.TraceFormat("File with data-signature {0} open requested", signature);
            if (IsInCache(signature))
            {
                logger.TraceFormat("File '{0}' open requested", reverseMap[signature].ToString());
                // Opens through the store that was indexed last, using the path recorded for the
                // signature.
                return this.cacheSource.GetFileStream(reverseMap[signature].ToString());
            }
            return null;
        }

        public void RemoveFileFromCache(Signature signature)
        {
            // Removes only the map entry; the file stays in the store, and a later pass over the
            // same store can add it back.
            reverseMap.Remove(signature);
        }

        /// <summary>
        /// Entries already indexed keep their first path; the map is cleared only when the store
        /// changes, so earlier entries survive a second indexing of the same store.
        /// </summary>
        /// <summary>
        /// The index is rebuilt only by InitiateIndexOnCache, which the owner of this cache calls.
        /// </summary>
        public void RequestCacheRebuild(bool requestLightScan)
        {
        }

        public bool InitiateIndexOnCache(ILocalStore newCacheSource)
        {
            try
            {
                // Cleared first so that lookups report not ready while the map is being filled,
                // and stay not ready if enumeration throws.
                this.cacheFilledAndIndexed = false;

                // Compares by reference, so a different store object with the same content still
                // clears the map.
                if (!ReferenceEquals(newCacheSource, this.cacheSource))
                {
                    reverseMap.Clear();
                }

                foreach (LocalStoreEntry entry in newCacheSource.EnumerateEntries())
                {
                    if (!entry.DataSignature.IsNull
                        && !reverseMap.ContainsKey(entry.DataSignature)
                        && !IsNotEncrypted(entry))
                    {
                        reverseMap.Add(entry.DataSignature, new Utf8Key(entry.Path));
                    }
                }

                // Reached only after the loop completes. If an exception occurs, the previous
                // store is kept and the map may be only partly filled.
                this.cacheSource = newCacheSource;
                this.cacheFilledAndIndexed = true;
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed, so the false return value is the caller's
                // only signal.
                logger.Warn("Unable to build indexed local files cache", e);
            }
            return cacheFilledAndIndexed;
        }

        private static bool IsNotEncrypted(LocalStoreEntry entry)
        {
            // Returns true when the Encrypted attribute is set, which excludes that entry from the
            // index.
            return (entry.FileAttributes & FileAttributes.Encrypted) != 0;
        }
    }
}
