/*
 * Fits upload streams to the IDataCopy contract: SignStream wraps a stream in a SignedFileStream,
 * and CopyContent hands the copy to DataUtils.CopyContent.
 */
using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Server.Server.Upload
{
    public class DataCopy : IDataCopy
    {
        public IFileStream SignStream(IFileStream stream)
        {
            return new SignedFileStream(stream);
        }

        public void CopyContent(IFileStream src, IFileStream dst)
        {
            DataUtils.CopyContent(src, dst);
        }
    }
}
