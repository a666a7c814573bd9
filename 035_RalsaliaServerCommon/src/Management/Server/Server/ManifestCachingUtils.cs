using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Server.Common.Management.Server.Server
{
    /// <summary>
    /// Reads the binary manifest file of an image ("manifest" beside its files) for the explorer's
    /// manifest cache: its unique identifier and size without parsing it, or all of it.
    /// </summary>
    public class ManifestCachingUtils : IManifestCachingUtils
    {
        private const string ManifestFileName = "manifest";

        private static Stream Open(IFileOpener fileOpener)
        {
            IFileStream stream = fileOpener.OpenFileRead(FileProperties.DiskOnly(ManifestFileName));
            if (stream == null)
            {
                throw new FileNotFoundException("The image has no manifest", ManifestFileName);
            }
            return new StreamWrapper(stream);
        }

        public Signature GetManifestSignature(IFileOpener fileOpener)
        {
            using (Stream stream = Open(fileOpener))
            {
                return new BinaryManifestReader().CreateEntryReader(stream).ReadManifestHeader(stream).UniqueIdentifier;
            }
        }

        public long GetManifestSize(IFileOpener fileOpener)
        {
            using (Stream stream = Open(fileOpener))
            {
                return stream.Length;
            }
        }

        public IManifest ReadManifest(IFileOpener fileOpener)
        {
            using (Stream stream = Open(fileOpener))
            {
                return new BinaryManifestReader().Read(stream);
            }
        }

        public byte[] ReadManifestRaw(IFileOpener fileOpener)
        {
            using (Stream stream = Open(fileOpener))
            using (var buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }
    }
}
