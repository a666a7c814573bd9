/*
 * Serves meta-data looked up by signature from a local store, and accepts no writes. The
 * constructor scans every store entry once into a map from meta signature to path. Get first tries
 * an in-memory LRU cache, then reads the mapped path from the store. It recomputes the signature
 * of what it read and caches the result only when that signature matches. Writes go through the
 * inherited null writer, whose Add methods report false and whose Close does nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.Stat;
using Ralsalia.Common.Time;

namespace Ralsalia.Common
{
	/// <summary>
	/// Writer view of the meta-data cache to due simpler implementation when the data store doesn't support write
	/// </summary>
	public class NullMetaDataCacheWriter : IMetaDataCacheWriter
	{
		/// <summary>
		/// Returning false tells callers nothing was stored, so a read-only cache can stand
		/// wherever a writer is expected.
		/// </summary>
		public bool Add(Signature signature, MetaData metaData)
		{
			return false;
		}

		public bool Add(MetaData metaData)
		{
			return false;
		}

		public void Close()
		{
			// nothing to do
		}
	}

	/// <summary>
	/// A cache that wraps a local store, as a source of meta-data.
	/// It builds a reverse map when instantiated:
	/// It maps the meta-data signature to path on disk where this meta-data is served from
	/// </summary>
    public class LocalStoreReadOnlyMetaDataCache : NullMetaDataCacheWriter, IMetaDataCache
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof (LocalStoreReadOnlyMetaDataCache));

        private readonly ILocalStore localStore;
        private readonly Dictionary<Signature, string> reverseMap = new Dictionary<Signature, string>();
        private readonly MetaDataInMemoryCache inMemoryCache = new MetaDataInMemoryCache(new SimpleLruCache<Signature, MetaData>(100, CounterNames.MetaDataInMemoryCacheSize));

        public LocalStoreReadOnlyMetaDataCache(ILocalStore localStore)
        {
            this.localStore = localStore;
            BuildIndex(localStore);
        }

        private void BuildIndex(ILocalStore source)
        {
            foreach (LocalStoreEntry entry in source.EnumerateEntries())
            {
                // Entries with a null meta signature are skipped. When two entries share a
                // signature, the first one enumerated keeps its path.
                if (!entry.MetaSignature.IsNull && !this.reverseMap.ContainsKey(entry.MetaSignature))
                {
                    this.reverseMap[entry.MetaSignature] = entry.Path;
                }
            }
        }

        public MetaData Get(Signature signature)
        {
            // A hit here skips both the map lookup and the disk read; only results whose signature
            // was checked below are ever put in this cache.
            MetaData result = inMemoryCache.Get(signature);
            if (null != result)
            {
                return result;
            }

            string path;
            if (!this.reverseMap.TryGetValue(signature, out path))
            {
                return null;
            }

            try
            {
                result = this.localStore.GetMetaData(path);
                if (null == result)
                {
                    logger.TraceFormat("Missing meta-data for {0}", path);
                    return null;
                }

                Signature calculated = SignatureCalc.CalculateSignature(result);
                if (!calculated.Equals(signature))
                {
                    logger.WarnFormat("Signature mismatch on meta extraction from {0}, expected: {1}, actual: {2}", path, signature, calculated);
                    // Dropping the mapping makes later calls for this signature return null at
                    // once instead of re-reading the mismatched path.
                    this.reverseMap.Remove(signature);
                    return null;
                }

                inMemoryCache.Add(calculated, result);
                return result;
            }
            catch (Exception e)
            {
                // Read failures are logged and turned into null, but the mapping stays, so the
                // next call for the signature tries the store again.
                logger.WarnFormat("Error extracting meta-data from {0}: {1}", path, e.Message);
                return null;
            }
        }
    }
}
