/*
 * Tracks the reconstruction state of each file, keyed by FileProperties: whether its data and
 * metadata parts are still needed, have arrived, and have been validated. Arrival handlers record
 * incoming parts, the skip methods take an IO error code, and Stop ends the process with a
 * ServerError status. Callers pop out the lists of duplicate paths and skipped files.
 */
using System.Collections.Generic;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.Exceptions;

namespace Ralsalia.Common.Dedup
{
    public interface IFileConstructor
    {
        void MarkDataNotNeeded(FileProperties properties);
        void MarkMetaNotNeeded(FileProperties properties);
        void SkipData(FileProperties properties, int ioErrorCode);
        
        bool IsDataNeeded(FileProperties properties);
        bool IsMetaNeeded(FileProperties properties);
        bool IsVirtualFile(FileProperties properties);
        void HandleDataPartArrived(FileProperties properties);
        void HandleMetaPartArrived(FileProperties properties, bool isDir, MetaData metaData);
        void HandleDataPartArrivedAndSkip(FileProperties properties, int ioErrorCode);
        /// <summary>
        /// Returns MetaData for a metadata part that arrives before its data part has been set.
        /// </summary>
        MetaData MarkMetaPartArrivedBeforeDataSet(FileProperties properties);
        void MarkDataPartValidated(FileProperties properties);
        void MarkMetaPartValidated(FileProperties properties);
        bool IsDataValidated(FileProperties properties);
        bool IsMetaValidated(FileProperties properties);
        bool HasArrived(FileProperties properties);
        bool Stop(ServerError status);
        IList<string> PopDuplicationList(Signature sourceSignature, SignatureMismatchType signatureMismatchType);
        Dictionary<string, UploadPartiallySucceededInfo> PopSkippedList();
    }
}
