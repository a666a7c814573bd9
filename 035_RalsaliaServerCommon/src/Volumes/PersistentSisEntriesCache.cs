using System.Collections.Generic;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Server.Common.Volumes
{
    /// <summary>
    /// The signatures of a volume's store found to be there for good (GEN2 data entries, or meta
    /// data entries), kept in a file of the volume's NonSis folder (their 16 bytes each) so that a
    /// later start knows them without reading their entries.
    /// </summary>
    public class PersistentSisEntriesCache : IPersistentSisEntriesCache
    {
        public const string SisEntriesFileName = @"NonSis\SisGen2Entries.dat";
        public const string MetaEntriesFileName = @"NonSis\MetaSisEntries.dat";

        private readonly HashSet<Signature> entries = new HashSet<Signature>();

        /// <summary>
        /// The cache the volume's file keeps; an empty one where it has none.
        /// </summary>
        public static PersistentSisEntriesCache Load(IFileSystem volumeFileSystem, string fileName)
        {
            var cache = new PersistentSisEntriesCache();
            using (IFileStream stream = volumeFileSystem.OpenFileRead(FileProperties.DiskOnly(fileName)))
            {
                if (stream != null)
                {
                    var bytes = new byte[Signature.Length];
                    while (stream.Read(bytes, 0, bytes.Length) == bytes.Length)
                    {
                        cache.entries.Add(new Signature(bytes));
                    }
                }
            }
            return cache;
        }

        /// <summary>
        /// Writes the cache to the volume's file.
        /// </summary>
        public void Store(IFileSystem volumeFileSystem, string fileName)
        {
            using (IFileStream stream = volumeFileSystem.CreateFile(FileProperties.DiskOnly(fileName)))
            {
                StoreToStream(stream);
            }
        }

        public SisCheckResult GetCachedResult(Signature dataSignature)
        {
            lock (entries)
            {
                return entries.Contains(dataSignature) ? SisCheckResult.Found : SisCheckResult.NotFound;
            }
        }

        public void AddToCache(Signature dataSignature)
        {
            lock (entries)
            {
                entries.Add(dataSignature);
            }
        }

        /// <summary>
        /// An entry found in its store is kept as the cache keeps any other.
        /// </summary>
        public void ValidateEntry(Signature dataSignature)
        {
            AddToCache(dataSignature);
        }

        public void RemoveFromCache(Signature dataSignature)
        {
            lock (entries)
            {
                entries.Remove(dataSignature);
            }
        }

        public void StoreToStream(IFileStream stream)
        {
            lock (entries)
            {
                foreach (Signature signature in entries)
                {
                    stream.Write(signature.Bytes, 0, Signature.Length);
                }
            }
        }
    }
}
