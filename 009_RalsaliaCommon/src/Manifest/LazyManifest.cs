using System.Collections;
using System.Collections.Generic;
using System.IO;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Common.Manifest
{
    /// <summary>
    /// A manifest of a version older than the streaming one (2 to 6), whose header is known and
    /// whose tree is read whole into memory on the first enumeration, and kept.
    /// </summary>
    public class LazyManifest : IStreamingManifest
    {
        private readonly IFileOpener fileSystem;
        private readonly string manifestPath;
        private IManifest manifest;

        public LazyManifest(IFileOpener fileSystem, string manifestPath, Signature uniqueIdentifier, ulong totalFileSize, uint totalFileCount, uint totalDataCount, ulong totalEncryptedFileSize, uint totalEncryptedFileCount, IList<int> baseImageIds)
        {
            this.fileSystem = fileSystem;
            this.manifestPath = manifestPath;
            UniqueIdentifier = uniqueIdentifier;
            TotalFileSize = totalFileSize;
            TotalFileCount = totalFileCount;
            TotalDataCount = totalDataCount;
            TotalEncryptedFileSize = totalEncryptedFileSize;
            TotalEncryptedFileCount = totalEncryptedFileCount;
            BaseImageIds = baseImageIds;
        }

        public uint TotalFileCount { get; private set; }

        public uint TotalDataCount { get; private set; }

        public ulong TotalFileSize { get; private set; }

        public ulong TotalEncryptedFileSize { get; private set; }

        public uint TotalEncryptedFileCount { get; private set; }

        public Signature UniqueIdentifier { get; private set; }

        public IList<int> BaseImageIds { get; private set; }

        public bool InMemory
        {
            get { return true; }
        }

        public IEnumerator<ManifestNode> GetEnumerator()
        {
            if (manifest == null)
            {
                manifest = Read();
            }
            return manifest.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private IManifest Read()
        {
            using (Stream stream = new StreamWrapper(fileSystem.OpenFileRead(FileProperties.DiskOnly(manifestPath))))
            {
                IBinaryManifestEntryReader reader = CreateEntryReader(AbstractBinaryManifestEntryReader.CheckStreamStart(stream));
                IManifest result = reader.ReadManifestHeader(stream);
                reader.ReadManifestData(stream, result);
                return result;
            }
        }

        /// <summary>
        /// The lists given to the readers are placeholders; each reader takes them from the header.
        /// </summary>
        internal static IBinaryManifestEntryReader CreateEntryReader(BinaryManifestVersion version)
        {
            switch (version)
            {
                case BinaryManifestVersion.Version2:
                    return new BinaryManifestEntryReaderV2();
                case BinaryManifestVersion.Version3:
                    return new BinaryManifestEntryReaderV3(0);
                case BinaryManifestVersion.Version4:
                    return new BinaryManifestEntryReaderV4(null);
                case BinaryManifestVersion.Version5:
                    return new BinaryManifestEntryReaderV5(null, null);
                case BinaryManifestVersion.Version6:
                case BinaryManifestVersion.Version7:
                    return new BinaryManifestEntryReaderV6(null, null);
                default:
                    throw new InvalidDataException("The manifest has the an unsupported version. Got version: " + (ushort)version);
            }
        }
    }
}
