/*
 * A dedup index built from local store entries. At construction it writes each distinct data
 * signature's path into a temporary work file and maps the signature to that path's byte offset.
 * CreateCopy looks up a signature, reads the path back from the work file, copies that local file
 * to the destination, and checks the resulting signature. Empty-file signatures are created
 * directly without a lookup. Most other index operations throw or report absence, and TearDown
 * closes and deletes the work file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Ralsalia.Common;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Net.Dedup
{
    public class ManifestBasedDedupIndex : IStatefulDedupIndex
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ManifestBasedDedupIndex));

        /// <summary>
        /// The destination file system id is appended to this prefix, so each destination gets its
        /// own work file.
        /// </summary>
        private const string WorkFileName = "ManifestBasedDedupIndex.";
        
        private readonly ILocalStore localStore;
        private readonly IFileCreator dstFileSystem;
        private readonly IFileSystem tempFileSystem;
        private readonly IFileInfoCache fileInfoCache;
        /// <summary>
        /// Maps each signature to the offset of its length-prefixed path in the work file. Only the
        /// first entry seen for a signature is kept.
        /// </summary>
        private readonly IDictionary<Signature, long> offsetMap;
        /// <summary>
        /// Read handle on the work file. It is null after a failed initialization or after
        /// TearDown, and the map is then empty or unused.
        /// </summary>
        private IFileStream workStream;

        public ManifestBasedDedupIndex(ILocalStore localStore, IFileCreator dstFileSystem, IFileSystem tempFileSystem, IFileInfoCache fileInfoCache)
        {
            this.localStore = localStore;
            this.dstFileSystem = dstFileSystem;
            this.tempFileSystem = tempFileSystem;
            this.fileInfoCache = fileInfoCache;
            this.offsetMap = new Dictionary<Signature, long>();
            // The whole local store is enumerated here, inside the constructor, before any lookup
            // can run.
            this.workStream = InitOffsetMap();
        }

        public CreationResult CreateCopy(Signature signature, string dstPath, MetaData metaData, long sizeHint, Common.SerializedObjects.PvdId cvdId)
        {
            // Empty files are created directly and need no map entry or source file.
            if (DedupIndexCommon.IsEmptyFile(signature))
            {
                FileProperties properties = new FileProperties { path = dstPath, signature = signature, size = sizeHint };

                DedupIndexCommon.CreateEmptyFile(dstFileSystem, properties, metaData);

                // Size 0 is recorded in the cache for an empty file, whatever sizeHint was.
                fileInfoCache.SetFileDataInfo(dstFileSystem.Id, dstPath, DedupIndexCommon.EmptyFileSignature, 0);

                return CreationResult.Copied;
            }

            long offset;
            // After a failed initialization the map is empty, so every non-empty signature ends
            // here with NotFound.
            if (!this.offsetMap.TryGetValue(signature, out offset))
            {
                return CreationResult.NotFound;
            }

            string srcPath = DecodePath(workStream, offset);

            // Copy failures other than a signature mismatch report NotFound instead of throwing.
            if (!SafeCopyData(srcPath, dstPath, signature, metaData, sizeHint))
            {
                return CreationResult.NotFound;
            }
            return CreationResult.Copied;
        }

        public CreationResult CreateCopy(FileProperties properties, Common.SerializedObjects.PvdId cvdId)
        {
            throw new NotSupportedException();
        }

        public DedupIndexFileInfo GetDedupIndexFileInfo(FileProperties properties)
        {
            throw new InvalidOperationException("Read operation is not allowed for manifest-based dedup Index");
        }

        public IFileStream OpenStream(FileProperties properties, string streamName, FileMode openMode, FileAccess accessMask, FileShare shareMode, FileStreamFlags flags)
        {
            throw new InvalidOperationException("OpenStream operation is not allowed for manifest-based dedup Index");
        }

        public SisCheckResult CheckGen2Data(FileProperties properties)
        {
            return SisCheckResult.NotFound;
        }

        public IFileStream OpenFileRead(FileProperties properties, bool param)
        {
            throw new InvalidOperationException("OpenFileRead operation is not allowed for manifest-based dedup Index");
        }

        public SisCheckResult CheckMetadata(FileProperties properties)
        {
            return SisCheckResult.NotFound;
        }

        public MetaData GetMetadata(FileProperties properties)
        {
            throw new InvalidOperationException("GetMetadata operation is not allowed for manifest-based dedup Index");
        }

        /// <summary>
        /// Unlike the other unsupported operations, this one only logs and returns, so callers can
        /// invoke it freely.
        /// </summary>
        public void InsertMetaToSis(FileProperties properties, MetaData metadata)
        {
            logger.TraceFormat("InsertMetaToSis operation is not allowed for manifest-based dedup Index");
        }

        public void MoveToLostAndFound(FileProperties properties)
        {
            throw new InvalidOperationException("MoveToLostAndFound operation is not allowed for manifest-based dedup Index");
        }

        public bool ExistsInSis2(FileProperties properties)
        {
            return false;
        }

        public void TearDown()
        {
            if (this.workStream != null)
            {
                this.workStream.Close();
                // The read stream is closed before the file is deleted, and clearing the field
                // afterwards makes a second TearDown do nothing.
                this.tempFileSystem.DeleteFile(new FileProperties() { path = this.workStream.Path, type = Common.FileSystem.FileType.DiskOnlyData });
                this.workStream = null;
            }
        }

        private IFileStream InitOffsetMap()
        {
            try
            {
                string filePath = WorkFileName + dstFileSystem.Id.ToString();
                long offset = 0;
                // The write stream is disposed before the same file is reopened for reading.
                using (IFileStream writeStream = tempFileSystem.CreateFile(new FileProperties() { path = filePath, type = Common.FileSystem.FileType.DiskOnlyData }))
                {
                    foreach (LocalStoreEntry entry in localStore.EnumerateEntries())
                    {
                        offset = ProcessEntry(entry, writeStream, offset);
                    }
                }

                IFileStream readStream = this.tempFileSystem.OpenFileRead(new FileProperties() { path = filePath, type = Common.FileSystem.FileType.DiskOnlyData });
                if (readStream == null)
                {
                    logger.Warn("Unable to initialize offset map - index won't be available");
                    // The map is cleared so that no signature points at offsets in a file that
                    // cannot be read.
                    this.offsetMap.Clear();
                    return null;
                }

                return readStream;
            }
            catch (Exception e)
            {
                // Fatal exceptions propagate. Any other failure leaves the index empty but usable.
                if (ExceptionUtils.IsExceptionFatal(e))
                {
                    throw;
                }
                logger.Warn("Unable to initialize offset map - index won't be available", e);
                this.offsetMap.Clear();
                return null;
            }
        }

        private long ProcessEntry(LocalStoreEntry entry, IFileStream writeStream, long startOffset)
        {
            // Entries with a null signature are skipped, and for a duplicate signature the first
            // path is kept. Example: a first new path of 3 UTF-16 characters takes 4 + 6 = 10
            // bytes, so the next new path starts at offset 10.
            if (entry.DataSignature.IsNull || this.offsetMap.ContainsKey(entry.DataSignature))
            {
                return startOffset;
            }

            byte[] encodedString;
            int encodedStringSize = EncodePath(entry.Path, out encodedString);
            FileStreamHelper.Write(writeStream, encodedString);

            this.offsetMap[entry.DataSignature] = startOffset;

            return startOffset + encodedStringSize;
        }

        bool SafeCopyData(string srcPath, string dstPath, Signature signature, MetaData metaData, long sizeHint)
        {
            try
            {
                return CopyData(srcPath, dstPath, signature, metaData, sizeHint);
            }
            catch (SignatureMismatchException)
            {
                // A mismatch is rethrown rather than reported as NotFound, so the caller sees that
                // the copied data differs from the requested signature.
                throw;
            }
            catch (Exception e)
            {
                logger.Debug("Unable to copy data during external dedup for " + srcPath, e);
                return false;
            }
        }

        private bool CopyData(string srcPath, string dstPath, Signature signature, MetaData metaData, long sizeHint)
        {
            using (IFileStream srcStream = localStore.GetFileStream(srcPath))
            {
                if (srcStream == null)
                {
                    logger.WarnFormat("CreateCopy: unable to find source file, path: {0}, signature: {1}", srcPath, signature);
                    return false;
                }

                // The destination is wrapped in SignedFileStream, and its Signature is read after
                // Close to compare with the requested one.
                using (IFileStream dstStream = new SignedFileStream(dstFileSystem.CreateFile(
                    new FileProperties { path = dstPath, signature = signature, size = sizeHint })))
                {
                    logger.TraceFormat("CreateCopy: {0} -> {1} (found by signature {2})", srcPath, dstPath, signature);
                    
                    DataUtils.CopyContent(srcStream, dstStream);
                    if (metaData != null)
                    {
                        dstStream.SetMetadata(metaData);
                    }
                    // The stream is closed explicitly before its signature is read, and the using
                    // block disposes it again afterwards.
                    dstStream.Close();

                    if (!dstStream.Signature.Equals(signature))
                    {
                        // On a mismatch the destination file has already been created and written
                        // when this throws.
                        throw new SignatureMismatchException(signature, dstStream.Signature, null, srcPath, SignatureMismatchType.DataSignatureMismatch);
                    }

                    // The cache gets the source stream's length, not sizeHint.
                    fileInfoCache.SetFileDataInfo(dstFileSystem.Id, dstPath, signature, srcStream.Length);
                }
            }

            return true;
        }

        private static int EncodePath(string path, out byte[] encodedString)
        {
            // Layout is a 4-byte byte count followed by the path in UTF-16 (Encoding.Unicode).
            // Example: a 3-character path gives byteCount 6, and 10 bytes are written in total.
            int byteCount = System.Text.Encoding.Unicode.GetByteCount(path);
            int totalSize = sizeof(int) + byteCount;
            encodedString = new byte[totalSize];
            DataUtils.WriteDword(byteCount, encodedString, 0);
            byte[] bytesPath = System.Text.Encoding.Unicode.GetBytes(path);
            Array.Copy(bytesPath, 0, encodedString, sizeof(int), bytesPath.Length);
            return totalSize;
        }

        /// <summary>
        /// Reverses EncodePath. It seeks to the offset, reads the 4-byte count, then reads that
        /// many bytes and decodes them as UTF-16.
        /// </summary>
        private static string DecodePath(IFileStream stream, long offset)
        {
            byte[] encodedSize = new byte[sizeof(int)];
            stream.Seek(offset);
            stream.Read(encodedSize, 0, encodedSize.Length);
            int size = DataUtils.ReadDword(encodedSize, 0);
            byte[] encodedString = ArrayAllocator<byte>.Allocate(size);
            stream.Read(encodedString, 0, encodedString.Length);
            return System.Text.Encoding.Unicode.GetString(encodedString);
        }
    }
}
