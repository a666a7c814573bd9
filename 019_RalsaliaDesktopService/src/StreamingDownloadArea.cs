/*
 * Answers staging queries for files that are still streamed. File data is needed exactly when the
 * logical path translates to an existing file in the streaming area, metadata is never needed, and
 * disk space is always reported as enough. Calls that would create offline files or preserve data
 * throw, while calls to preserve file or directory metadata only log.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.Dedup;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;
using Ralsalia.Desktop.Notification;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// IStagingArea which is used to handle Staging requests on initially
    /// streamed files.  E.g. backup agent BackupPath operation.
    /// </summary>
    public class StreamingDownloadArea : IStagingArea
    {
        /// <summary>
        /// The flag is only stored here.
        /// </summary>
        public StreamingDownloadArea(bool targetInStaging)
        {
            this.targetInStaging = targetInStaging;
        }

        #region IStagingArea Members

        public long GetFileSize(string path)
        {
            logger.TraceFormat("GetFileSize(path={0})", path);

            // The size is read from the translated file in the streaming area, not from the
            // logical path.
            string physical = streamingPathTranslator.TranslatePath(path);
            return win32fs.GetFileSize(physical);
        }

        public bool NeedsFileData(string path, Signature dataSignature, long size)
        {
            // The signature and size are ignored; only the file's existence in the streaming area
            // decides.
            return NeedsFile(path);
        }

        public bool NeedsFileMetadata(string path, Signature metaSignature)
        {
            return false;
        }

        public bool NeedsDirMetadata(string path, Signature metaSignature)
        {
            return false;
        }

        public bool HaveEnoughDiskspace(char driveLetter, long requiredSize)
        {
            return true;
        }

        public bool NeedsOfflineFile(string path, long size)
        {
            // Offline-file operations throw NotSupportedException in this area.
            throw new NotSupportedException();
        }

        public void CreateOfflineFile(string path, long fileSize)
        {
            throw new NotSupportedException();
        }

        private bool NeedsFile(string logicalPath)
        {
            string physical = streamingPathTranslator.TranslatePath(logicalPath);
            bool result = win32fs.FileExists(physical);

            logger.TraceFormat("NeedsFile(path={0}) : {1}", logicalPath, result);

            return result;
        }

        public CreationResult PreserveData(string path, Signature dataSignature)
        {
            // Both PreserveData overloads throw InvalidOperationException naming the file.
            throw new InvalidOperationException(
                "PreserveData is not allowed during streaming, file: " + path);
        }

        public CreationResult PreserveData(FileProperties properties)
        {
            throw new InvalidOperationException(
                "PreserveData is not allowed during streaming, file: " + properties.path);
        }

        public void PreserveFileMeta(string path, Signature metaSignature)
        {
            logger.TraceFormat("Skipping PreserveFileMeta in streaming: {0}", path);
        }

        public bool NeedsPreserveFileMeta(string path)
        {
            return false;
        }

        public MetaData GetMetaData(string path, Signature metaSignature)
        {
            logger.TraceFormat("GetMetadata called in streaming: {0}", path);
            // Returns null for every path.
            return null;
        }

        public void PreserveDirMeta(string path, Signature metaSignature)
        {
            logger.TraceFormat("Skipping PreserveDirMeta in streaming: {0}", path);
        }

        public void PrintIoStatistics()
        {
        }

        #endregion IStagingArea Members

        private readonly IWin32FileSystem win32fs = T.Self.GetWin32FileSystem();
        private readonly ILogger logger = LogFactory.GetLogger(typeof(StreamingDownloadArea));

        /// <summary>
        /// Uses the same "StreamingArea\\" prefix as StreamRequestWorker, so both translate logical
        /// paths to the same physical files.
        /// </summary>
        private IPathTranslator streamingPathTranslator = T.Self.CreateSkeletonPathTranslator("StreamingArea\\");
        private IPathTranslator stagingPathTranslator = T.Self.CreateSkeletonPathTranslator("StagingArea\\CVD\\");

        private bool targetInStaging;
    }
}
