/*
 * Keeps a size-limited on-disk cache of files keyed by content signature. Files live under a files
 * directory split into two-character group subdirectories, and new data is first written to a temp
 * directory. AddFile opens a signed temp stream wrapped in a CacheWriter. The writer's Close hands
 * it to CommitTmpFile, which moves the temp file to its signature-derived name, appends it to the
 * fileInfos queue and adds its size to actualSize; Dispose deletes the temp file instead.
 * EvictFiles then deletes entries from the head of the queue until actualSize fits maxSize. Load
 * must run before AddFile, OpenFileRead or IsInCache, and it rebuilds the queue and size from what
 * is already on disk.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Agent.BranchCasting
{
    /// <summary>
    /// File system based implementation of branch reflector cache.
    /// </summary>
    /// <remarks>
    /// High level overview:
    ///    - The cache manages a temporary data dir, with files named after a prefix of the original path's signature
    ///    - Files in the cache get the name of the signature calculated on it
    ///    - During agent startup, the cache is checked and removed anything
    ///      that is currently not in use.
    /// </remarks>
    public class BranchReflectorCache : BranchReflectorCacheBase
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(BranchReflectorCache));

        /// <summary>
        /// Queue entry for one committed file: its signature and the byte size counted into
        /// actualSize, so eviction can subtract the same amount that was added.
        /// </summary>
        private class FileInfo
        {
            public FileInfo(Signature signature, long size)
            {
                Signature = signature;
                Size = size;
            }

            public Signature Signature { get; private set; }
            public long Size { get; private set; }
        }
        
        /// <summary>
        /// Writer handed out by AddFile; it forwards writes to the signed temp stream and, on Close
        /// or Dispose, either commits or discards the temp file through the owning cache.
        /// </summary>
        private class CacheWriter : IBranchReflectorCacheWriter
        {
            private readonly BranchReflectorCache cache;
            private readonly IFileStream stream;
            private long length;

            /// <summary>
            /// Set by whichever of Close or Dispose runs first, which decides the file's fate and
            /// turns the other into a no-op; a Dispose after Close therefore leaves the committed
            /// file in place.
            /// </summary>
            private bool closed;

            /// <summary>
            /// The public constructor always sets an empty expected signature, so CommitTmpFile's
            /// mismatch check is skipped for writers built this way and the file is named by the
            /// signature the stream computed.
            /// </summary>
            public CacheWriter(BranchReflectorCache cache, IFileStream stream, string tempPath)
                : this(cache, stream, tempPath, Signature.EmptySignature)
            { }

            private CacheWriter(BranchReflectorCache cache, IFileStream stream, string tempPath, Signature signature)
            {
                this.cache = cache;
                this.stream = stream;
                ExpectedSignature = signature;
                TempPath = tempPath;
                length = 0;
                closed = false;
            }

            public string TempPath { get; private set; }

            public Signature ExpectedSignature { get; private set; }

            public Signature ActualSignature
            {
                get { return stream.Signature; }
            }

            /// <summary>
            /// Only valid once closed, because the value is captured from the stream just before it
            /// is closed; reading it earlier throws.
            /// </summary>
            public long Length
            {
                get
                {
                    if (!closed)
                        throw new InvalidOperationException();
                    return length;
                }
            }

            public void Write(byte[] buffer, int offset, int count)
            {
                stream.Write(buffer, offset, count);
            }

            public void BeginWrite(byte[] buffer, int offset, int count, BranchReflectorCacheWriteHandler onWriteComplete, object cookie)
            {
                // The stream's completion is re-raised with this writer as the source, so callers
                // see the cache writer rather than the underlying stream.
                stream.BeginWrite(buffer, offset, count, (source, status, buff, byteCount, c) => onWriteComplete(this, status, buff, byteCount, c), cookie);
            }

            public void Seek(long offset)
            {
                stream.Seek(offset);
            }

            /// <summary>
            /// Close commits the temp file into the cache. Dispose releases the stream and
            /// deletes the uncommitted temp file.
            /// </summary>
            public void Close()
            {
                if (!closed)
                {
                    // Length is captured before closing, since CommitTmpFile needs it for the
                    // queue entry and actualSize after the stream is gone.
                    closed = true;
                    length = stream.Length;
                    stream.Close();
                    cache.ReportStreamClose(stream);
                    // Committing happens after the stream is closed and reported, so the temp file
                    // is no longer held open when it is moved or deleted.
                    cache.CommitTmpFile(this);
                }
            }

            public void Dispose()
            {
                if (!closed)
                {
                    closed = true;
                    length = stream.Length;
                    stream.Dispose();
                    cache.ReportStreamClose(stream);
                    cache.fileSystem.DeleteFile(FileProperties.DiskOnly(TempPath));
                }
            }
        }

        /// <summary>
        /// Both paths end in a separator so file names can be appended directly.
        /// </summary>
        private const string TmpDirPath = @"tmp\";
        private const string FilesDirPath = @"files\";
        /// <summary>
        /// Number of leading signature characters used as a temp file name, and number used as the
        /// group subdirectory name.
        /// </summary>
        private const int UniqueIdChars = 8;
        private const int CacheGroupChars = 2;
        private readonly IFileSystem fileSystem;

        /// <summary>
        /// maxSize is the byte budget and actualSize the sum of the queued entries' sizes;
        /// fileInfos stays null until Load builds it, which is also how Load detects a repeat call.
        /// </summary>
        private long maxSize;
        private long actualSize;
        private Queue<FileInfo> fileInfos;
        private bool loaded;
        
        public BranchReflectorCache(IFileSystem fileSystem, long cacheSize)
        {
            this.fileSystem = fileSystem;
            maxSize = cacheSize;
            InitializeDataStructures();
        }

        public override long MaxSize
        {
            get { return maxSize; }
            set 
            { 
                maxSize = value;
                // Lowering the limit takes effect at once by evicting queued files until the total
                // fits.
                EvictFiles();
            }
        }

        public override bool IsInCache(Signature signature)
        {
            if (!loaded)
                throw new BranchReflectorCacheException("Cache is not loaded");

            // The check goes to disk, not to fileInfos, using the same grouped name that
            // CommitTmpFile gives committed files.
            return fileSystem.Exists(new FileProperties {path = FilesDirPath + CacheFileName(signature), type = FileType.DiskOnlyData});
        }
        
        public override bool CacheReady
        {
            get { return loaded; }
        }

        public override void Load()
        {
            if (fileInfos != null)
            {
                logger.DebugFormat("Cache is already loaded");
                return;
            }

            logger.Debug("Clearing Branch Reflector temporary cache");
            // Temp files left from an earlier run are removed, since no writer can own them at
            // load time.
            ResetDirectory(TmpDirPath);

            lock (this)
            {
                FileProperties filesDirProperties = FileProperties.DiskOnly(FilesDirPath);
                if (!fileSystem.Exists(filesDirProperties))
                    fileSystem.CreateDirectory(filesDirProperties);

                // The rebuilt queue is in directory listing order, so after a restart that order,
                // not the original commit order, decides which files are evicted first.
                fileInfos = ReadFileInfos();
            }
            // Evicting before setting loaded trims a cache left over from a larger limit before
            // any caller can use it.
            EvictFiles();
            loaded = true;
        }

        public override void Clear()
        {
            logger.Info("Clearing Branch Reflector cache");

            // Files are deleted and fileInfos and actualSize are reset to match the empty cache.
            ResetDirectory(FilesDirPath);
            lock (this)
            {
                // fileInfos may still be null if Load never ran; loaded is left as it was, so a
                // loaded cache stays usable and simply starts empty.
                if (fileInfos != null)
                    fileInfos.Clear();
                actualSize = 0;
            }
        }

        public override void RemoveFileFromCache(Signature signature)
        {
            throw new NotSupportedException();
        }

        public override IBranchReflectorCacheWriter AddFile(string originalPath)
        {
            if (!loaded)
                throw new BranchReflectorCacheException("Cache is not loaded");

            // The temp name depends only on the original path, so two writers for the same path at
            // once would ask for the same temp file; CreateNew with FileShare.None requests a new
            // file held by this writer alone.
            var tmpPath = GetTempPath(originalPath);

            logger.DebugFormat("Creating temp cache file {0} (based on {1})", tmpPath, originalPath);

            IFileStream stream;
            IBranchReflectorCacheWriter writer;
            lock (unifiedLock)
            {
                // The wrapper supplies the signature of the written data, which later names the
                // committed file.
                stream = new SignedFileStream(fileSystem.OpenFile(FileProperties.DiskOnly(tmpPath), System.IO.FileMode.CreateNew, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None));
                activeStreams.Add(stream);
                writer = new CacheWriter(this, stream, tmpPath);
            }
            return writer;
        }

        public override IFileStream OpenFileRead(Signature signature)
        {
            if (!loaded)
                throw new BranchReflectorCacheException("Cache is not loaded");

            IFileStream fs;
            try
            {
                lock (unifiedLock)
                {
                    // Readers open with shared read access, so several transfers can read the same
                    // cached file at once.
                    fs = fileSystem.OpenFile(FileProperties.DiskOnly(FilesDirPath + CacheFileName(signature)), System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
                    // A null stream, a missing file or any IO failure all come back as null, so
                    // callers treat them as a cache miss rather than an error.
                    if (fs == null)
                        return null;
                    
                    activeStreams.Add(fs);
                    return new CacheReader(this, fs.Path, fs);
                }
            }
            catch (System.IO.FileNotFoundException)
            {
                return null;
            }
            catch (System.IO.IOException)
            {
                return null;
            }
        }

        protected override void InitializeCacheDataStructures()
        {
            InitializeDataStructures();
        }
        
        /// <summary>
        /// Resets to the unloaded state: with fileInfos null and loaded false, Load must run again
        /// before the cache can be used.
        /// </summary>
        private void InitializeDataStructures()
        {
            base.InitializeDataStructures();

            fileInfos = null;
            actualSize = 0;
            loaded = false;
        }
        
        private void ResetDirectory(string path)
        {
            lock (this)
            {
                var dirProperties = FileProperties.DiskOnly(path);
                logger.TraceFormat("Starting to remove the cache directory");
                if (fileSystem.Exists(dirProperties))
                {
                    // A recursive delete followed by a fresh create leaves an empty directory
                    // whether or not it existed before.
                    fileSystem.DeleteDir(dirProperties, true);
                }
                logger.TraceFormat("Finished removing the cache directory");
                fileSystem.CreateDirectory(dirProperties);
            }
        }
        
        private void CommitTmpFile(CacheWriter writer)
        {
            // Checked only when the writer was given an expected signature; with the public
            // CacheWriter constructor it is empty and the check does not apply.
            if (!writer.ExpectedSignature.IsEmpty &&
                !writer.ExpectedSignature.Equals(writer.ActualSignature))
                throw new BranchReflectorCacheException("signature mismatch");

            if (fileInfos == null)
                throw new BranchReflectorCacheException("Cache is not loaded");

            logger.DebugFormat("Commiting cache entry (with length of {0} ): {1} -> {2}", writer.Length, writer.TempPath, writer.ActualSignature);                

            lock (this)
            {
                var tmpPathProps = FileProperties.DiskOnly(writer.TempPath);
                try
                {
                    var path = FilesDirPath + CacheFileName(writer.ActualSignature);

                    // If a file with the same signature is already cached, the temp copy is
                    // dropped, so identical content is stored and counted once.
                    if (!fileSystem.Exists(FileProperties.DiskOnly(path)))
                    {
                        fileSystem.MoveFile(tmpPathProps, path);
                        fileInfos.Enqueue(new FileInfo(writer.ActualSignature, writer.Length));
                        actualSize += writer.Length;
                    }
                    else
                    {
                        fileSystem.DeleteFile(tmpPathProps);
                    }
                }
                catch (Exception ex)
                {
                    // Apart from fatal exceptions, which are rethrown, a failed move is logged and
                    // the temp file deleted; the entry is then not queued and actualSize is
                    // unchanged.
                    if (ExceptionUtils.IsExceptionFatal(ex))
                        throw;

                    logger.Warn("Failed to add the file: ", ex);
                    fileSystem.DeleteFile(tmpPathProps);
                }
            }

            // Runs outside the lock because eviction takes the lock per step itself; a just-added
            // file can be evicted at once if the total still exceeds maxSize after older entries
            // are gone.
            EvictFiles();
        }
        
        /// <summary>
        /// Evicts from the head of the queue, oldest commit first. Example: maxSize 100, actualSize
        /// 150, queue [A 30, B 40, C 50]; removing A leaves 120, removing B leaves 80, and C stays.
        /// If A's delete throws an IOException, A's size stays counted, B and C bring the total to
        /// 60, and A is put back at the tail.
        /// </summary>
        private void EvictFiles()
        {
            // Files that could not be deleted are held here and re-queued only after the loop, so
            // the loop never picks the same failing file again.
            var failedToRemove = new List<FileInfo>();
            while (true)
            {
                FileInfo fileInfo;
                lock (this)
                {
                    // The lock covers only the check and the dequeue, not the deletion.
                    if (actualSize <= maxSize || fileInfos.Count == 0)
                        break;
                    
                    fileInfo = fileInfos.Dequeue();
                }
                RemoveFile(fileInfo, failedToRemove);
            }


            lock (this)
            {
                foreach (FileInfo info in failedToRemove)
                {
                    fileInfos.Enqueue(info);
                }
            }
        }

        private void RemoveFile(FileInfo fileInfo, ICollection<FileInfo> failedToRemove)
        {
            if (fileInfo != null)
            {
                try
                {
                    logger.TraceFormat("Evicting entry (with size of {0}) due to size limit: {1}", fileInfo.Size, fileInfo.Signature);
                    lock (this)
                    {
                        fileSystem.DeleteFile(FileProperties.DiskOnly(FilesDirPath + CacheFileName(fileInfo.Signature)));
                        // Size is subtracted only after a successful delete, so an IOException
                        // leaves actualSize still counting the file.
                        actualSize -= fileInfo.Size;
                    }
                }
                catch (System.IO.IOException)
                {
                    failedToRemove.Add(fileInfo);
                }
            }
        }
        
        /// <summary>
        /// Splits the normalized signature after its first two characters into a group directory
        /// and a file name, so "ab12cd" becomes "ab\12cd"; ReadFileInfosFromGroup rebuilds the
        /// signature by joining the two back together.
        /// </summary>
        private static string CacheFileName(Signature signature)
        {
            var str = signature.ToNormalizedString();
            var builder = new System.Text.StringBuilder(str.Length + 1);
            builder.Append(str.Substring(0, CacheGroupChars));
            builder.Append('\\');
            builder.Append(str.Substring(CacheGroupChars));
            return builder.ToString();
        }
        
        private string GetTempPath(string originalPath)
        {
            // The signature is computed over the path text itself, so the temp name is fixed by
            // the original path, not by the data written.
            var signature = SignatureCalc.CalculateSignatureFromString(originalPath);

            // Just taking the first X chars of the signature is enough therefore it's a unique id. no need to go into colision checks
            var str = signature.ToNormalizedString().Substring(0, UniqueIdChars);

            return TmpDirPath + str;
        }

        private Queue<FileInfo> ReadFileInfos()
        {
            var queue = new Queue<FileInfo>();

            //read all the base dirs
            var baseDirs = fileSystem.ListDirectories(FilesDirPath);
            // A null listing is treated as an empty cache.
            if (baseDirs != null)
            {
                foreach (var cacheGroup in baseDirs)
                {
                    ReadFileInfosFromGroup(cacheGroup, queue);
                }
            }

            return queue;
        }

        private void ReadFileInfosFromGroup(string groupName, Queue<FileInfo> infos) {
            //now, read all the files within each base dir
            var files = fileSystem.ListFiles(StringUtils.ConcatPath(FilesDirPath, groupName));
            if (files != null) {
                foreach (var file in files) {
                    // Group directory name plus file name reproduce the normalized signature
                    // string that CacheFileName split.
                    var signature = new Signature(groupName + file);
                    var fileSize = fileSystem.GetFileSize(FileProperties.DiskOnly(StringUtils.ConcatPath(FilesDirPath + groupName, file)));
                    // Every file found on disk is counted here, which is why Load evicts right
                    // after reading.
                    actualSize += fileSize;
                    infos.Enqueue(new FileInfo(signature, fileSize));
                }
            }
        }
    }
}
