using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;
using System.IO;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Net.Signatures
{
    /// <summary>
    /// An implementation of an IFileInfoCache that doesn't actually retains any cache.
    /// </summary>
    public class StatelessFileInfoCache : IFileInfoCache
    {        
        /// <summary>
        /// A signature already carried by the stream wins. It is computed from the data only when
        /// that one is null.
        /// </summary>
        public Signature CalculateDataSignature(IFileOpener fileOpener, string path)
        {
            using (IFileStream stream = fileOpener.OpenFileRead(new FileProperties() { path = path, type = FileType.PlainData }))
            {
                if (!stream.Signature.IsNull)
                {
                    return stream.Signature;
                }

                return FileInfoCacheUtils.CalculateSignature(stream);
            }
        }

        public FileDataInfo GetFileDataInfo(IFileOpener fileOpener, string path)
        {
            // Opened outside the try, so a throw from OpenFileRead leaves nothing to dispose.
            IFileStream stream = fileOpener.OpenFileRead(new FileProperties() { path = path, type = FileType.PlainData });
            {
                Signature signature;
                try
                {
                    // ignore the cached data and let the signature calculate it on-the-go 
                    // (ignore the fact that the file has a signature (least chance of error))
                    signature = FileInfoCacheUtils.CalculateSignature(stream);

                    // Length is read before the finally block disposes the stream.
                    return new FileDataInfo(signature, stream.Length);
                }
                finally
                {
                    if (stream != null)
                    {
                        stream.Dispose();
                    }
                }
            }
        }

        public Signature CalculateMetaSignature(IFileOpener fileOpener, string path)
        {
            MetaData meta = fileOpener.GetMetadata(new FileProperties() { path = path });
            // The metadata is fetched without a file type, unlike the data reads above.
            return FileInfoCacheUtils.CalculateSignature(meta);
        }

        /// <summary>
        /// Values passed in are dropped, so every later query recomputes from the file.
        /// </summary>
        public void SetFileDataInfo(Common.FileSystem.FileSystemId context, string path, Signature dataSig, long size)
        {
            // nothing to do, as no chache retained
        }

        public void SetMetaSignature(Common.FileSystem.FileSystemId context, string path, Signature metaSig)
        {
            // nothing to do, as no chache retained
        }

        public void ResetCache()
        {
            // nothing to do
        }

        public void ResetCache(FileSystemId context)
        {
            // nothing to do
        }

        public void ClearDataEntry(FileSystemId context, string path)
        {
            // nothing to do
        }

        public void ClearMetaEntry(FileSystemId context, string path)
        {
            // nothing to do
        }
    }
}
