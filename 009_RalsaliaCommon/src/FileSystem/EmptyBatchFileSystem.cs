/*
 * Implements the batch file system contract with nothing behind it. The synchronous calls return
 * empty collections. The asynchronous calls complete at once on the caller's thread, reporting
 * every requested file as missing or not written and every read as null.
 */
namespace Ralsalia.Common.FileSystem
{
    using System.Collections.Generic;
    using System.Linq;

    public class EmptyBatchFileSystem : IBatchFileSystem
    {
        public IList<FileProperties> BatchExists(IList<FileProperties> fileProperties)
        {
            return new List<FileProperties>();
        }

        public void BatchExistsAsync(ExistFileObject files)
        {
            // Each requested entry maps to false. ToDictionary throws if the request holds the
            // same key twice.
            files.OnComplete(files.data.ToDictionary(key => key, value => false));
        }

        public IList<FileProperties> BatchWrite(IDictionary<FileProperties, byte[]> files)
        {
            return new List<FileProperties>();
        }

        public void BatchWriteAsync(WriteFileObject files)
        {
            files.OnComplete(files.data.Keys.ToDictionary(key => key, value => false));
        }

        public IDictionary<FileProperties, byte[]> BatchRead(IList<FileProperties> files)
        {
            return new Dictionary<FileProperties, byte[]>();
        }

        public void BatchReadAsync(ReadFileObject files)
        {
            // The cast gives the lambda a typed result, so ToDictionary builds byte[] values, each
            // of them null.
            files.OnComplete(files.data.ToDictionary(key => key, value => (byte[])null));
        }

        public void Flush()
        {
        }

        public void RefreshConnection()
        {
        }
    }
}
