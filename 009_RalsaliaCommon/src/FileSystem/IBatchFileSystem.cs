/*
 * Declares batched existence checks, writes and reads keyed by FileProperties. Each comes as a
 * blocking call that returns its result and an Async call that takes a request object and returns
 * nothing, alongside Flush and RefreshConnection.
 */
using System.Collections.Generic;

namespace Ralsalia.Common.FileSystem
{
    public interface IBatchFileSystem
    {
        IList<FileProperties> BatchExists(IList<FileProperties> fileProperties);
        void BatchExistsAsync(ExistFileObject files);

        IList<FileProperties> BatchWrite(IDictionary<FileProperties, byte[]> files);
        void BatchWriteAsync(WriteFileObject files);

        IDictionary<FileProperties, byte[]> BatchRead(IList<FileProperties> files);
        void BatchReadAsync(ReadFileObject files);

        void Flush();
        void RefreshConnection();
    }
}
