/*
 * Keeps downloaded image manifests as files in a storage, keyed by image identifier and, for the
 * invalid identifier, also by context id. AddManifest creates a uniquely named temp file and
 * returns a writer. The writer's Commit closes the stream and asks the store to replace the final
 * file with the temp one. After each add and each commit, Evict trims the storage to maxEntries
 * files by deleting the ones created earliest. Public methods and Commit are synchronized on the
 * instance, and the constructor clears every stored file, so nothing carries over into a new
 * store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Agent.BranchCasting {
    public class BranchReflectorManifestStore : IBranchReflectorManifestStore {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(BranchReflectorManifestStore));

        /// <summary>
        /// Temp files sit beside committed ones in the same root, so they are listed, counted and
        /// evicted just like them.
        /// </summary>
        public const string TempPrefix = "temp.";

        public const string Root = "";

        /// <summary>
        /// Owns the temp file's stream for one manifest fetch; either Commit or Dispose ends it.
        /// </summary>
        public class BranchReflectorManifestStoreWriter : IBranchReflectorManifestStoreWriter {

            private readonly BranchReflectorManifestStore manifestStore;
            private readonly IFileStream writeStream;
            private readonly string tempPath;
            private readonly string commitPath;

            public BranchReflectorManifestStoreWriter(BranchReflectorManifestStore manifestStore, IFileStream writeStream, string tempPath, string commitPath) {
                this.manifestStore = manifestStore;
                this.writeStream = writeStream;
                this.tempPath = tempPath;
                this.commitPath = commitPath;
            }

            public IFileStream DataStream {
                get { return writeStream; }
            }

            public void Commit() {
                // The stream is disposed before the move, so this writer no longer holds the temp
                // file open.
                writeStream.Dispose();
                manifestStore.Commit(tempPath, commitPath);
            }

            public void Dispose() {
                // Closes without committing; the temp file stays under its temp name.
                writeStream.Dispose();
            }
        }

        private readonly IFileSystem storage;
        /// <summary>
        /// Supplies the random suffix that keeps temp names for the same key apart.
        /// </summary>
        private readonly Random random;
        private readonly int maxEntries;
        public const int DefaultMaxEntries = 10;

        public BranchReflectorManifestStore(IFileSystem storage)
            : this(storage, DefaultMaxEntries) {
        }

        public BranchReflectorManifestStore(IFileSystem storage, int maxEntries) {
            this.storage = storage;
            this.maxEntries = maxEntries;
            random = new Random();
            // Every file in the root is deleted at construction.
            Clear();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public IStreamingManifest GetManifest(ImageInfo imageInfo, long contextId) {
            logger.TraceFormat("Request manifest from manifest store, bi: {0}, context-id: {1}", imageInfo.ImageIdentifier, contextId);
            string path = GetPath(imageInfo.ImageIdentifier, contextId);
            if (!storage.Exists(new FileProperties {
                path = path,
                type = FileType.PlainData
            })) {
                return null;
            }
            logger.TraceFormat("Found cached manifest for, bi: {0}, context-id: {1}", imageInfo.ImageIdentifier, contextId);
            return BinaryStreamingManifest.GetBinaryStreamingManifest(storage, path);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public IBranchReflectorManifestStoreWriter AddManifest(ImageInfo imageInfo, long contextId) {
            var tempPath = GetTempPath(imageInfo.ImageIdentifier, contextId);
            logger.TraceFormat("Add new manifest to manifest store, bi: {0}, temppath: {1}", imageInfo.ImageIdentifier, tempPath);
            var dataStream = storage.CreateFile(new FileProperties {
                path = tempPath,
                type = FileType.PlainData
            });
            // Eviction runs after the temp file exists, so the new file counts toward maxEntries.
            // Example: with maxEntries 10 and 10 files already stored, adding one makes 11, and
            // the earliest-created file is deleted.
            Evict();
            return new BranchReflectorManifestStoreWriter(this, dataStream, tempPath, GetPath(imageInfo.ImageIdentifier, contextId));
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool RemoveManifest(ImageInfo imageInfo, long contextId)
        {
            // Only context-keyed entries, those with the invalid identifier, are deleted; any
            // other identifier returns false and leaves storage untouched.
            if (imageInfo.ImageIdentifier.Equals(ImageIdentifier.InvalidImageIdentifier))
            {
                string path = GetPath(imageInfo.ImageIdentifier, contextId);
                logger.TraceFormat("Removing manifest from manifest store, bi: {0}, context-id: {1}", imageInfo.ImageIdentifier, contextId);
                return storage.DeleteFile(new FileProperties
                {
                    path = path,
                    type = FileType.PlainData
                });
            }
            return false;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Clear() {
            logger.TraceFormat("Clearing cache entries...");
            try {
                // A failure while listing or deleting is logged as a warning, and files after the
                // failing one are left in place.
                foreach (var path in storage.ListFiles(Root)) {
                    storage.DeleteFile(new FileProperties {
                        path = path,
                        type = FileType.PlainData
                    });
                }
            } catch (Exception ex) {
                logger.Warn("Error cleaning cache entries", ex);
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void Commit(string tempPath, string commitPath) {
            logger.TraceFormat("Commit manifest {0} -> {1}", tempPath, commitPath);
            // Any committed file under the same key is deleted first and then replaced by the temp
            // file.
            storage.DeleteFile(new FileProperties {
                path = commitPath,
                type = FileType.PlainData
            });
            storage.MoveFile(new FileProperties {
                path = tempPath,
                type = FileType.PlainData
            }, commitPath);
            Evict();
        }

        /// <summary>
        /// Example: the invalid identifier with context 42 gives
        /// "42_&lt;guid&gt;_&lt;id&gt;_&lt;version&gt;", while a valid identifier gives
        /// "&lt;guid&gt;_&lt;id&gt;_&lt;version&gt;" and ignores the context.
        /// </summary>
        private static string GetPath(IDVersionIdentifier imageIdentifier, long contextId) {
            StringBuilder retString = new StringBuilder();

            if (imageIdentifier.Equals(ImageIdentifier.InvalidImageIdentifier)) {
                retString.Append(contextId).Append('_');
            }

            retString.Append(imageIdentifier.Guid).Append('_');
            retString.Append(imageIdentifier.ID).Append('_');
            retString.Append(imageIdentifier.Version);

            return retString.ToString();
        }

        private string GetTempPath(IDVersionIdentifier imageIdentifier, long contextId) {
            // The result is "temp." + key + "." + a non-negative random int.
            return TempPrefix + GetPath(imageIdentifier, contextId) + "." + random.Next();
        }

        private void Evict() {
            try {
                List<string> cachedEntries = storage.ListFiles(Root);
                if (cachedEntries.Count <= maxEntries) {
                    //Nothing to do
                    return;
                }

                //Remove old entries from cache
                logger.TraceFormat("Evicting {0} cache entries...", cachedEntries.Count - maxEntries);

                var fileTimes = GetFileTimes(cachedEntries);

                // Sorted oldest first by creation time; the first Count - maxEntries entries are
                // deleted. Example: 12 files with maxEntries 10 deletes the two created earliest.
                fileTimes.Sort();
                for (int i = 0; i < fileTimes.Count - maxEntries; i++) {
                    storage.DeleteFile(new FileProperties {
                        path = fileTimes[i].Path,
                        type = FileType.PlainData
                    });
                }
            } catch (Exception ex) {
                // Eviction errors are logged at debug level and swallowed, so AddManifest and
                // Commit do not fail because of them.
                logger.DebugFormat("Error evicting cache entries: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Pairs a stored file with its creation time so files can be sorted by age.
        /// </summary>
        class FileTimeInfo : IComparable<FileTimeInfo> {
            public string Path { get; private set; }

            public FILETIME CreateTime { get; private set; }


            public FileTimeInfo(string path, FILETIME createTime) {
                Path = path;
                CreateTime = createTime;
            }

            /// <summary>
            /// Orders by the high 32 bits of the FILETIME first, and by the low 32 bits only on a
            /// tie.
            /// </summary>
            public int CompareTo(FileTimeInfo other) {
                int dwHighDateTimeCompare = CreateTime.dwHighDateTime.CompareTo(other.CreateTime.dwHighDateTime);
                if (dwHighDateTimeCompare != 0) {
                    return dwHighDateTimeCompare;
                }

                return CreateTime.dwLowDateTime.CompareTo(other.CreateTime.dwLowDateTime);
            }

        }

        /// <summary>
        /// Reads each file's creation time; a failure here ends the whole eviction through Evict's
        /// catch.
        /// </summary>
        private List<FileTimeInfo> GetFileTimes(IEnumerable<string> cachedEntries) {
            var fileTimes = new List<FileTimeInfo>();
            foreach (var filename in cachedEntries) {

                var times = storage.GetFileTimes(new FileProperties {
                    path = filename,
                    type = FileType.PlainData
                });

                fileTimes.Add(new FileTimeInfo(filename, times.CreationTime));
            }

            return fileTimes;
        }
    }
}
