using System;
using System.IO;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Common.Manifest
{
    /// <summary>
    /// Tests of a node's content flags and operation.
    /// </summary>
    public static class ManifestUtils
    {
        /// <summary>
        /// A manifest time as a UTC DateTime.
        /// </summary>
        public static DateTime FiletimeToDateTime(System.Runtime.InteropServices.ComTypes.FILETIME fileTime)
        {
            return DateTime.FromFileTimeUtc((long)Ralsalia.Common.Time.TimeUtils.FileTimeToUlong(fileTime));
        }

        public static bool IsContentData(ManifestContent content)
        {
            return (content & ManifestContent.Data) != 0;
        }

        public static bool IsContentMeta(ManifestContent content)
        {
            return (content & ManifestContent.Meta) != 0;
        }

        public static bool IsContentBoth(ManifestContent content)
        {
            return (content & ManifestContent.Both) == ManifestContent.Both;
        }

        public static bool IsContentOffline(ManifestContent content)
        {
            return (content & ManifestContent.Offline) != 0;
        }

        public static bool IsContentNone(ManifestContent content)
        {
            return content == ManifestContent.None;
        }

        public static void RemoveContentData(ref ManifestContent content)
        {
            content &= ~ManifestContent.Data;
        }

        public static void RemoveContentMeta(ref ManifestContent content)
        {
            content &= ~ManifestContent.Meta;
        }

        /// <summary>
        /// The manifest as an in-memory tree, so that nodes can be looked up by path: an in-memory
        /// manifest is returned as it is, a streamed one is read once into a new tree that keeps its
        /// totals and identifier.
        /// </summary>
        public static IManifest ConvertManifest(IStreamingManifest manifest)
        {
            IManifest inMemory = manifest as IManifest;
            if (inMemory != null)
            {
                return inMemory;
            }

            Manifest result = new Manifest();
            foreach (ManifestNode node in manifest)
            {
                result.InsertDirectNodeCopy(node, node.Operation);
            }
            result.TotalFileCount = manifest.TotalFileCount;
            result.TotalDataCount = manifest.TotalDataCount;
            result.TotalFileSize = manifest.TotalFileSize;
            result.TotalEncryptedFileSize = manifest.TotalEncryptedFileSize;
            result.TotalEncryptedFileCount = manifest.TotalEncryptedFileCount;
            result.UniqueIdentifier = manifest.UniqueIdentifier;
            return result;
        }

        /// <summary>
        /// The node at the absolute path, or null when the manifest has none there.
        /// </summary>
        public static ManifestNode GetNodeFromManifest(IStreamingManifest manifest, string path)
        {
            return ConvertManifest(manifest).GetNode(path);
        }

        /// <summary>
        /// Reads the binary manifest at the path into an in-memory tree.
        /// </summary>
        public static IManifest ReadManifest(IFileOpener fileOpener, string path)
        {
            return ConvertManifest(BinaryStreamingManifest.GetBinaryStreamingManifest(fileOpener, path));
        }

        /// <summary>
        /// Writes the manifest to the path in the binary format, node by node.
        /// </summary>
        public static void WriteManifest(this IStreamingManifest manifest, IFileCreator fileCreator, string path)
        {
            ManifestOperations.CopyFromManifest(new BinaryStreamingWriteManifest(fileCreator, path), manifest, node => true);
        }

        public static bool IsOperationAddOrUpdate(ManifestOperation op)
        {
            return op == ManifestOperation.Add || op == ManifestOperation.Update;
        }

        /// <summary>
        /// Reads a binary manifest from an open file stream into an in-memory tree; the stream stays open.
        /// </summary>
        public static IManifest DeserializeFromStream(IFileStream stream)
        {
            return new BinaryManifestReader().Read(new StreamWrapper(stream));
        }

        public static IStreamingManifest GetBinaryStreamingManifest(IFileOpener fileOpener, string path)
        {
            return BinaryStreamingManifest.GetBinaryStreamingManifest(fileOpener, path);
        }

        /// <summary>
        /// Reads the binary manifest file at the local path into an in-memory tree.
        /// </summary>
        public static IManifest ReadManifest(string path)
        {
            return ConvertManifest(GetBinaryStreamingManifest(new LocalFileOpener(), path));
        }

        /// <summary>
        /// Writes an in-memory manifest to the local path in the binary format, replacing the file.
        /// </summary>
        public static void WriteManifest(IManifest manifest, string path)
        {
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite))
            {
                new BinaryManifestWriter().Write(manifest, stream);
            }
        }

        /// <summary>
        /// Opens files of the local file system for the manifest reader.
        /// </summary>
        private class LocalFileOpener : IFileOpener
        {
            public FileSystemId Id
            {
                get { return FileSystemId.Undefined; }
            }

            public IFileStream OpenFileRead(FileProperties properties)
            {
                return new ManagedFileStream(properties.path,
                    new FileStream(properties.path, FileMode.Open, FileAccess.Read, FileShare.Read));
            }

            public MetaData GetMetadata(FileProperties properties)
            {
                throw new NotSupportedException();
            }
        }
    }
}
