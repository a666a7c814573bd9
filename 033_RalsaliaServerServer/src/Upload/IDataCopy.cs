/*
 * Declares wrapping a stream so it computes a signature, and copying content between two file
 * streams.
 */
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Server.Server.Upload
{
    public interface IDataCopy
    {
        IFileStream SignStream(IFileStream stream);
        void CopyContent(IFileStream src, IFileStream dst);
    }
}
