/*
 * Extends one target dedup index with a fallback search of other volumes' dedup indices.
 * CreateCopy asks the target first. When the target reports NotFound and the size hint is large
 * enough, the first search index that can open the signature is streamed through a signing copy
 * into a new file on the target file system. That copy is kept only if the computed signature
 * matches. Reads fall back the same way. Metadata and check queries go only to the target, and
 * three members throw NotSupportedException.
 */
using System;
using System.Collections.Generic;

using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Server.Server.Upload
{
    public class CrossVolumeDedupIndex : IDedupIndex
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(CrossVolumeDedupIndex));

        private readonly IDataCopy dataCopy;
        private readonly IList<IDedupIndex> searchDedupIndices;
        private readonly IDedupIndex targetDedupIndex;
        private readonly IFileSystem targetDedupFs;
        /// <summary>
        /// Files whose size hint is below this byte count are never searched for on other volumes.
        /// </summary>
        private readonly long minFileSizeForSearch;

        public CrossVolumeDedupIndex(
            IDataCopy dataCopy,
            IDedupIndex targetDedupIndex,
            IFileSystem targetDedupFs,
            IList<IDedupIndex> searchDedupIndices)
        {
            this.dataCopy = dataCopy;
            this.targetDedupIndex = targetDedupIndex;
            this.targetDedupFs = targetDedupFs;
            this.searchDedupIndices = searchDedupIndices;
            // Config key minSizeForCrossVolumeDedup, default 1024 * 1024 = 1048576 bytes.
            minFileSizeForSearch = ConfigEnvironment.GetConfigNumericLong("minSizeForCrossVolumeDedup", 1024 * 1024);
        }

        /// <summary>
        /// Asks each search index in list order for plain data with this signature and returns the
        /// first stream opened. Returns null when none has it or the list is empty.
        /// </summary>
        private IFileStream GetReadStream(Signature signature)
        {
            foreach (IDedupIndex dedupfs in searchDedupIndices)
            {
                var properties = new FileProperties
                {
                    signature = signature,
                    type = FileType.PlainData,
                };

                var result = dedupfs.OpenFileRead(properties, false);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        public CreationResult CreateCopy(Signature signature, string dstPath, MetaData metaData, long sizeHint, PvdId cvdId)
        {
            CreationResult creationResult = targetDedupIndex.CreateCopy(signature, dstPath, metaData, sizeHint, cvdId);
            // Any result from the target other than NotFound is returned untouched, so other
            // volumes are searched only on a miss.
            if (creationResult != CreationResult.NotFound)
            {
                return creationResult;
            }

            // Example: with the default minimum, a size hint of 500000 bytes returns NotFound
            // without searching, while 2000000 goes on to the copy.
            if (IsSmallFile(sizeHint))
            {
                return CreationResult.NotFound;
            }

            // Any failure of the copy, including a missing source or a signature mismatch,
            // surfaces as NotFound rather than an exception.
            if (!SafeCopyData(signature, dstPath, metaData, sizeHint))
            {
                return CreationResult.NotFound;
            }

            return CreationResult.Copied;
        }

        private bool SafeCopyData(Signature signature, string dstPath, MetaData metaData, long sizeHint)
        {
            // Catches every exception, logs it at debug level with the signature, and reports
            // false.
            try
            {
                return CopyData(signature, dstPath, metaData, sizeHint);
            }
            catch (Exception e)
            {
                logger.Debug("Unable to use dedup for signature " + signature, e);
                return false;
            }
        }

        private bool CopyData(Signature signature, string dstPath, MetaData metaData, long sizeHint)
        {
            Signature newSignature;

            using (IFileStream readStream = GetReadStream(signature))
            {
                if (readStream == null)
                {
                    logger.VerboseFormat("CopyData: unable to find signature {0} on other volumes", signature);
                    return false; // fallback to file system
                }

                // The new file is created at dstPath with the expected signature, the size hint
                // and the plain data type. It is wrapped by SignStream so the written content
                // yields a signature to compare.
                using (IFileStream writeStream = dataCopy.SignStream(
                            targetDedupFs.CreateFile(new FileProperties
                            {
                                path = dstPath,
                                signature = signature,
                                size = sizeHint,
                                type = FileType.PlainData
                            })))
                {
                    logger.VerboseFormat("CopyData: signature {0} -> {1} ", signature, dstPath);
                    dataCopy.CopyContent(readStream, writeStream);
                    // Closed before Signature is read, once all content has been copied.
                    writeStream.Close();
                    newSignature = writeStream.Signature;
                }
            }

            // On a mismatch, the written file is deleted from disk at dstPath and false is
            // returned, so the target does not keep it.
            if (!newSignature.Equals(signature))
            {
                logger.WarnFormat("Signature inconsistency found during cross-volume dedup for {0}, expected: {1}, calculated: {2}", dstPath, signature, newSignature);
                targetDedupFs.DeleteFile(FileProperties.DiskOnly(dstPath));
                return false;
            }
            
            return true;
        }

        private bool IsSmallFile(long sizeHint)
        {
            return sizeHint < minFileSizeForSearch;
        }

        #region IDedupIndex members

        /// <summary>
        /// Delegates to the target only; other volumes are not consulted.
        /// </summary>
        public DedupIndexFileInfo GetDedupIndexFileInfo(FileProperties properties)
        {
            return targetDedupIndex.GetDedupIndexFileInfo(properties);
        }

        public IFileStream OpenStream(FileProperties properties, string streamName, System.IO.FileMode openMode,
            System.IO.FileAccess accessMask, System.IO.FileShare shareMode, FileStreamFlags flags)
        {
            throw new NotSupportedException();
        }

        public SisCheckResult CheckGen2Data(FileProperties properties)
        {
            return targetDedupIndex.CheckGen2Data(properties);
        }

        public IFileStream OpenFileRead(FileProperties properties, bool param)
        {
            // Tries the target first with the caller's flag. The fallback uses only
            // properties.signature and always opens with false.
            IFileStream fileStream = targetDedupIndex.OpenFileRead(properties, param);
            if (fileStream != null)
            {
                return fileStream;
            }
            return GetReadStream(properties.signature);
        }

        public SisCheckResult CheckMetadata(FileProperties properties)
        {
            return targetDedupIndex.CheckMetadata(properties);
        }

        public MetaData GetMetadata(FileProperties properties)
        {
            return targetDedupIndex.GetMetadata(properties);
        }

        public void InsertMetaToSis(FileProperties properties, MetaData metadata)
        {
            targetDedupIndex.InsertMetaToSis(properties, metadata);
        }

        public void MoveToLostAndFound(FileProperties properties)
        {
            throw new NotSupportedException();
        }

        public bool ExistsInSis2(FileProperties properties)
        {
            throw new NotSupportedException();
        }

        #endregion 
    }
}
