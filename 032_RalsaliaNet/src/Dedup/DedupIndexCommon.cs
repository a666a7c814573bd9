using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Net.Dedup
{
    /// <summary>
    /// Empty files need no source to copy from: any file with the empty data signature is created
    /// directly.
    /// </summary>
    public static class DedupIndexCommon
    {
        public static readonly Signature EmptyFileSignature = Signature.EmptySignature;

        public static bool IsEmptyFile(Signature signature)
        {
            return signature.Equals(EmptyFileSignature);
        }

        public static void CreateEmptyFile(IFileCreator fileSystem, FileProperties properties, MetaData metaData)
        {
            using (IFileStream stream = fileSystem.CreateFile(properties))
            {
                stream.SetMetadata(metaData);
                stream.SetSignature(EmptyFileSignature);
            }
        }
    }
}
