/*
 * Supplies SignatureCacheChunkHashEnumerator with the file access it uses to enumerate a server
 * file's chunk hashes, choosing that access per call from the signature. A null or empty signature
 * gets an access with no cache that reads the file from disk. Any other signature mounts the dedup
 * index for the file's file system, and the access then looks for a ':HashCache' stream on the
 * index entry or next to the file itself. The same access also reads the data through both sources
 * and creates the cache stream in the index.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Signatures;
using Ralsalia.Net.Signatures;
using FileMode = System.IO.FileMode;
using FileAccess = System.IO.FileAccess;
using FileShare = System.IO.FileShare;

namespace Ralsalia.Net {
    public class ServerHashEnumerator : StatelessHashEnumerator {
        private readonly IVolumeMounter dedupIndexMounter;

        public ServerHashEnumerator(IVolumeMounter dedupIndexMounter, INetEnvironment netEnvironment)
            : base(netEnvironment) {
            this.dedupIndexMounter = dedupIndexMounter;
        }

        public override IEnumerable<ChunkInfo> EnumerateChunkHashes(IFileOpener fileOpener, string path, Signature signature) {
            // The file access is chosen afresh on each call; no state is held between calls apart
            // from the mounter.
            return SignatureCacheChunkHashEnumerator.EnumerateHashes(GetCacheOpener(fileOpener, path, signature), path, NetEnvironment);
        }

        private IHashEnumeratorFileAccess GetCacheOpener(IFileOpener fileOpener, string path, Signature signature) {
            if (NonCachedSignature(signature)) {
                return new NullHashEnumeratorFileAccess(fileOpener);
            }
            // Keyed by the opener's file system ID, so files from different file systems use their
            // own index.
            IDedupIndex dedupIndex = dedupIndexMounter.MountDedupIndex(fileOpener.Id);
            return new SisHashHashEnumeratorFileAccess(dedupIndex, fileOpener, path, signature);
        }

        private static bool NonCachedSignature(Signature signature) {
            return signature.IsNull || signature.Equals(Signature.EmptySignature);

        }

        /// <summary>
        /// Used when there is no signature to key a cache on: both cache methods return null, and
        /// data is read straight from the file on disk.
        /// </summary>
        private sealed class NullHashEnumeratorFileAccess : IHashEnumeratorFileAccess {
            private readonly IFileOpener dataStorage;

            public NullHashEnumeratorFileAccess(IFileOpener dataStorage) {
                this.dataStorage = dataStorage;
            }

            public FileSystemId FileSystemId {
                get { return dataStorage.Id; }
            }

            public IFileStream OpenCacheStream() {
                return null;
            }

            public IFileStream OpenDataStream(string path) {
                return dataStorage.OpenFileRead(FileProperties.DiskOnly(path));
            }

            public IFileStream CreateCacheStream() {
                return null;
            }
        }

        private sealed class SisHashHashEnumeratorFileAccess : IHashEnumeratorFileAccess {
            private static readonly ILogger logger = LogFactory.GetLogger(typeof(SisHashHashEnumeratorFileAccess));

            private readonly IFileOpener fileOpener;
            private readonly IDedupIndex dedupIndex;
            private readonly string cachedPath;
            private readonly Signature signature;

            public SisHashHashEnumeratorFileAccess(IDedupIndex dedupIndex, IFileOpener fileOpener, string cachedPath, Signature signature) {
                this.fileOpener = fileOpener;
                this.dedupIndex = dedupIndex;
                this.cachedPath = cachedPath;
                this.signature = signature;
            }

            public FileSystemId FileSystemId {
                get { return fileOpener.Id; }
            }

            /// <summary>
            /// Lookup order is a ':HashCache' stream on the index entry for this path and
            /// signature, then one on the file itself through fileOpener. If the index entry exists
            /// but has no cache stream, null is returned without checking the file.
            /// </summary>
            public IFileStream OpenCacheStream() {
                FileProperties prop = new FileProperties {
                    path = cachedPath,
                    signature = signature,
                    type = FileType.PlainData
                };

                // This stream only tests whether the index has the entry; the using block closes
                // it before returning.
                using (IFileStream cacheStream = dedupIndex.OpenFileRead(prop, false)) {
                    if (cacheStream != null) {
                        IFileStream stream = dedupIndex.OpenStream(prop, ":HashCache", FileMode.Open, FileAccess.Read, FileShare.Read, FileStreamFlags.None);
                        if (stream != null) {
                            logger.TraceFormat("Using cached chunk set for {0} (cached on SIS file)", cachedPath);
                            return stream;
                        }
                        logger.TraceFormat("No cached chunk set for {0} (SIS file exists, no cache on it)", cachedPath, signature);
                        return null;
                    }
                }

                // The suffix is appended to the path, so the cache is looked up as a named stream
                // of the file itself rather than in the index.
                IFileStream stream2 = fileOpener.OpenFileRead(new FileProperties() { path = cachedPath + ":HashCache", type = FileType.PlainData });
                if (stream2 != null) {
                    logger.TraceFormat("Using cached chunk set for {0} (cached on pointer file)", cachedPath);
                    return stream2;
                }
                return null;
            }

            public IFileStream OpenDataStream(string path) {
                // Reads the data through a combined opener built from both the file opener and the
                // index, with the signature set in the properties.
                ICombinedFileOpener combOpener = new CombinedFileOpener(fileOpener, dedupIndex);
                return combOpener.OpenDataAccessStream(new FileProperties() { path = path, signature = signature, type = FileType.PlainData });
            }

            public IFileStream CreateCacheStream() {
                // Keyed by signature alone with no path, so files with the same signature share
                // one cache. FileMode.Create replaces an existing cache, and FileShare.None keeps
                // others out while it is written.
                IFileStream fs = dedupIndex.OpenStream(new FileProperties {
                    signature = signature
                }, ":HashCache", FileMode.Create, FileAccess.ReadWrite, FileShare.None, FileStreamFlags.None);
                if (fs != null) {
                    //There is a physic chunk set
                    return fs;

                }
                return null;
            }
        }
    }
}
