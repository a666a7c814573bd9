/*
 * Signature-keyed counterpart of IFileConstructor. It tracks whether each signature's data is
 * still needed, downloaded and validated, with a path and size given as each part arrives or is
 * skipped. UpdatedFileConstructionCompleted carries a signature and a meta flag.
 */
using System.Collections.Generic;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Common.Dedup 
{
    public delegate void UpdatedFileConstructionCompleted(Signature signature, bool isMeta);

    public interface IUpdatedFileConstructor
    {
        void MarkDataNotNeeded(string path, Signature signature, bool isMeta);
        void SkipData(string path, Signature signature, int ioErrorCode);

        bool IsDataNeeded(Signature signature);
        void HandleDataPartArrived(string path, Signature signature, bool isMeta, long size);
        void HandleDataPartArrivedAndSkip(string path, Signature signature, bool isMeta, long size, int ioErrorCode);

        void DataPartValidated(Signature signature);
        bool IsDataValidated(Signature signature);

        bool IsDownloaded(Signature signature);
        bool Stop(ServerError status);
        IList<string> PopDuplicationList(Signature sourceSignature, SignatureMismatchType signatureMismatchType);
        Dictionary<string, UploadPartiallySucceededInfo> PopSkippedList();
    }
}
