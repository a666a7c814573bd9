using System;
using System.Collections.Generic;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Common.Dedup
{
    /// <summary>
    /// Gives a file constructor the asynchronous surface without batching: files are written as
    /// they close, so there is nothing to count or flush, and an asynchronous stop is the
    /// constructor's own stop.
    /// </summary>
    public class EmptyAsyncFileConstructor : IAsyncFileConstructor
    {
        private readonly IFileConstructor fileConstructor;

        public EmptyAsyncFileConstructor(IFileConstructor fileConstructor)
        {
            this.fileConstructor = fileConstructor;
        }

        public virtual void AsyncStop(ServerError status, Action<ServerError, bool> callback)
        {
            callback(status, fileConstructor.Stop(status));
        }

        public virtual void IncrementFilesToBeWrittenCount()
        {
        }

        public virtual void NotifyFileWasWritten(ServerError status)
        {
        }

        public virtual void Flush()
        {
        }

        public void MarkDataNotNeeded(FileProperties properties)
        {
            fileConstructor.MarkDataNotNeeded(properties);
        }

        public void MarkMetaNotNeeded(FileProperties properties)
        {
            fileConstructor.MarkMetaNotNeeded(properties);
        }

        public void SkipData(FileProperties properties, int ioErrorCode)
        {
            fileConstructor.SkipData(properties, ioErrorCode);
        }

        public bool IsDataNeeded(FileProperties properties)
        {
            return fileConstructor.IsDataNeeded(properties);
        }

        public bool IsMetaNeeded(FileProperties properties)
        {
            return fileConstructor.IsMetaNeeded(properties);
        }

        public bool IsVirtualFile(FileProperties properties)
        {
            return fileConstructor.IsVirtualFile(properties);
        }

        public void HandleDataPartArrived(FileProperties properties)
        {
            fileConstructor.HandleDataPartArrived(properties);
        }

        public void HandleMetaPartArrived(FileProperties properties, bool isDir, MetaData metaData)
        {
            fileConstructor.HandleMetaPartArrived(properties, isDir, metaData);
        }

        public void HandleDataPartArrivedAndSkip(FileProperties properties, int ioErrorCode)
        {
            fileConstructor.HandleDataPartArrivedAndSkip(properties, ioErrorCode);
        }

        public MetaData MarkMetaPartArrivedBeforeDataSet(FileProperties properties)
        {
            return fileConstructor.MarkMetaPartArrivedBeforeDataSet(properties);
        }

        public void MarkDataPartValidated(FileProperties properties)
        {
            fileConstructor.MarkDataPartValidated(properties);
        }

        public void MarkMetaPartValidated(FileProperties properties)
        {
            fileConstructor.MarkMetaPartValidated(properties);
        }

        public bool IsDataValidated(FileProperties properties)
        {
            return fileConstructor.IsDataValidated(properties);
        }

        public bool IsMetaValidated(FileProperties properties)
        {
            return fileConstructor.IsMetaValidated(properties);
        }

        public bool HasArrived(FileProperties properties)
        {
            return fileConstructor.HasArrived(properties);
        }

        public virtual bool Stop(ServerError status)
        {
            return fileConstructor.Stop(status);
        }

        public IList<string> PopDuplicationList(Signature sourceSignature, SignatureMismatchType signatureMismatchType)
        {
            return fileConstructor.PopDuplicationList(sourceSignature, signatureMismatchType);
        }

        public Dictionary<string, UploadPartiallySucceededInfo> PopSkippedList()
        {
            return fileConstructor.PopSkippedList();
        }
    }
}
