/*
 * Opens a binary manifest, detects its version from the start of the stream and reads the header
 * with the matching reader. Versions 2 to 6 return a LazyManifest; version 7 returns a
 * BinaryStreamingManifest that keeps only the header totals, the path and the entry parser. The
 * stream used for the header is closed before either object is returned. The streaming variant
 * never holds the whole tree: each enumeration opens its own stream, seeks past the header and
 * rebuilds a single chain of nodes as it reads, dropping earlier siblings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Common.Manifest
{
    public class BinaryStreamingManifest : IStreamingManifest
    {
        /// <summary>
        /// Added to the parser's ManifestFieldsLen in Reset to find the first entry after the
        /// header.
        /// </summary>
        private const int HeaderLenBase = 9;
        private readonly IFileOpener fileSystem;
        private readonly string manifestPath;
        private readonly AbstractBinaryManifestEntryReader manifestParser;
        private readonly Signature identifier;
        private readonly ulong totalFileSize;
        private readonly uint totalFileCount;
        private readonly uint totalDataCount;
        private readonly ulong totalEncryptedFileSize;
        private readonly uint totalEncryptedFileCount;
        /// <summary>
        /// This is null when the header gives no ids, as with version 2 or a version 3 header whose
        /// id is 0.
        /// </summary>
        private readonly List<int> baseImageIds;

        private BinaryStreamingManifest(IFileOpener fileSystem, string manifestPath, AbstractBinaryManifestEntryReader manifestParser, Signature identifier, ulong totalFileSize, uint totalFileCount, uint totalDataCount, ulong totalEncryptedFileSize, uint totalEncryptedFileCount, List<int> baseImageIds)
        {
            this.fileSystem = fileSystem;
            this.manifestPath = manifestPath;
            this.manifestParser = manifestParser;
            this.identifier = identifier;
            this.totalFileSize = totalFileSize;
            this.totalFileCount = totalFileCount;
            this.totalDataCount = totalDataCount;
            this.totalEncryptedFileSize = totalEncryptedFileSize;
            this.totalEncryptedFileCount = totalEncryptedFileCount;
            this.baseImageIds = baseImageIds;
        }

        /// <summary>
        /// Header totals that an older version lacks keep their defaults: the encrypted size stays
        /// 0 for versions 2 to 4, and the encrypted count stays 0 for versions 2 to 5.
        /// </summary>
        public static IStreamingManifest GetBinaryStreamingManifest(IFileOpener fileSystem, string manifestPath)
        {
            AbstractBinaryManifestEntryReader parser;
            Signature identifier;
            ulong totalFileSize;
            ulong totalEncryptedFileSize = 0;
            uint totalFileCount, totalDataCount;
            uint totalEncryptedFileCount = 0;
            List<int> baseImageIds = null;
            bool isManifestInMemory = false;

            // Open the file for reading, that will allow multiple readers:
            using (StreamWrapper stream = new StreamWrapper(fileSystem.OpenFileRead(FileProperties.DiskOnly(manifestPath))))
            {
                // Values outside the handled cases reach the default branch and throw, so only
                // versions 2 to 7 produce a manifest.
                BinaryManifestVersion version = AbstractBinaryManifestEntryReader.CheckStreamStart(stream);
                switch (version)
                {
                    case BinaryManifestVersion.Version2:
                        BinaryManifestEntryReaderV2.ReadManifestHeader(stream, out identifier, out totalFileSize, out totalFileCount, out totalDataCount);
                        parser = new BinaryManifestEntryReaderV2();
                        isManifestInMemory = true;
                        break;
                    case BinaryManifestVersion.Version3:
                    {
                        int baseImageId;
                        BinaryManifestEntryReaderV3.ReadManifestHeader(stream, out identifier, out totalFileSize, out totalFileCount, out totalDataCount, out baseImageId);
                        // A zero id yields a null list rather than [0].
                        if (baseImageId != 0)
                        {
                            baseImageIds = new List<int>() { baseImageId };
                        }

                        parser = new BinaryManifestEntryReaderV3(baseImageId);
                        isManifestInMemory = true;
                        break;
                    }
                    case BinaryManifestVersion.Version4:
                        BinaryManifestEntryReaderV4.ReadManifestHeader(stream, out identifier, out totalFileSize, out totalFileCount, out totalDataCount, out baseImageIds);
                        parser = new BinaryManifestEntryReaderV4(baseImageIds);
                        isManifestInMemory = true;
                        break;
                    case BinaryManifestVersion.Version5:
                    {
                        List<EfsInfo> efsInfos;
                        BinaryManifestEntryReaderV5.ReadManifestHeader(stream, out identifier, out totalFileSize, out totalFileCount, out totalDataCount, out totalEncryptedFileSize, out baseImageIds, out efsInfos);
                        parser = new BinaryManifestEntryReaderV5(baseImageIds, efsInfos);
                        isManifestInMemory = true;
                        break;
                    }
                    case BinaryManifestVersion.Version6:
                    {
                        List<EfsInfo> efsInfos;
                        BinaryManifestEntryReaderV6.ReadManifestHeader(stream, out identifier, out totalFileSize, out totalFileCount, out totalDataCount, out totalEncryptedFileSize, out baseImageIds, out efsInfos, out totalEncryptedFileCount);
                        parser = new BinaryManifestEntryReaderV6(baseImageIds, efsInfos);
                        isManifestInMemory = true;
                        break;
                    }
                    // Version 7 reuses the version 6 header reader and entry parser, and it is the
                    // only case that leaves isManifestInMemory false.
                    case BinaryManifestVersion.Version7:
                    {
                        List<EfsInfo> efsInfos;
                        BinaryManifestEntryReaderV6.ReadManifestHeader(stream, out identifier, out totalFileSize, out totalFileCount, out totalDataCount, out totalEncryptedFileSize, out baseImageIds, out efsInfos, out totalEncryptedFileCount);
                        parser = new BinaryManifestEntryReaderV6(baseImageIds, efsInfos);
                        break;
                    }
                    default:
                        throw new InvalidDataException("The manifest has the an unsupported version. Got version: " + (ushort)version);
                }
            }
            
            // For versions 2 to 6 the parser built above is not handed on; LazyManifest receives
            // only the file opener, the path and the header values.
            if (isManifestInMemory)
            {
                return new LazyManifest(fileSystem, manifestPath, identifier, totalFileSize, totalFileCount, totalDataCount, totalEncryptedFileSize, totalEncryptedFileCount, baseImageIds);
            }

            return new BinaryStreamingManifest(fileSystem, manifestPath, parser, identifier, totalFileSize, totalFileCount, totalDataCount, totalEncryptedFileSize, totalEncryptedFileCount, baseImageIds);
        }

        public uint TotalFileCount
        {
            get
            {
                return this.totalFileCount;
            }
        }

        public uint TotalDataCount
        {
            get
            {
                return this.totalDataCount;
            }
        }

        public ulong TotalFileSize
        {
            get
            {
                return this.totalFileSize;
            }
        }

        public ulong TotalEncryptedFileSize
        {
            get
            {
                return this.totalEncryptedFileSize;
            }
        }

        public uint TotalEncryptedFileCount
        {
            get
            {
                return this.totalEncryptedFileCount;
            }
        }

        public Signature UniqueIdentifier
        {
            get
            {
                return this.identifier;
            }
        }

        public IList<int> BaseImageIds
        {
            get
            {
                return this.baseImageIds;
            }
        }

        /// <summary>
        /// This is false because entries are read from disk again on each enumeration.
        /// </summary>
        public bool InMemory
        {
            get { return false; }
        }

        /// <summary>
        /// Each call opens a new file stream, which is closed only when the caller disposes the
        /// returned enumerator.
        /// </summary>
        public IEnumerator<ManifestNode> GetEnumerator()
        {
            return new StreamingEnumerator(this.fileSystem, this.manifestPath, this.manifestParser);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        /// <summary>
        /// Walks the entry stream depth-first. Volumes and directories become currentParent so that
        /// later entries attach under them; files do not. The parent's entries are cleared before
        /// each new child is added, so a container only ever holds its most recently read child and
        /// the name-keyed add never meets a duplicate. Nodes already returned keep their Parent
        /// links, so their Path still works, but their parent's Entries no longer list them.
        /// </summary>
        private class StreamingEnumerator : IEnumerator<ManifestNode>
        {
            private readonly System.IO.Stream stream;
            private readonly AbstractBinaryManifestEntryReader manifestParser;
            /// <summary>
            /// Parent of the volumes; its own Parent is null, which is how MoveNext detects the
            /// end.
            /// </summary>
            private readonly RootNode rootNode = new RootNode();
            private ManifestNode currentParent;
            /// <summary>
            /// Once set, MoveNext returns false without reading the stream.
            /// </summary>
            private bool reachedEnd;

            public StreamingEnumerator(IFileOpener fileSystem, string path, AbstractBinaryManifestEntryReader manifestParser)
            {
                this.stream = new StreamWrapper(fileSystem.OpenFileRead(FileProperties.DiskOnly(path)));
                this.manifestParser = manifestParser;
                // Reset reads manifestParser.ManifestFieldsLen, so the parser must be assigned
                // before this call.
                this.Reset();
            }

            public void Dispose()
            {
                this.stream.Dispose();
            }

            public bool MoveNext()
            {
                if (this.reachedEnd)
                {
                    return false;
                }

                BinaryNodeType nodeType = AbstractBinaryManifestEntryReader.ReadNodeType(this.stream);
                // An EndNode closes the current container, so each one moves up a level. Several
                // in a row close several levels before the next real entry.
                while (nodeType == BinaryNodeType.EndNode)
                {
                    // The sentinel entry (simulates a null entry)
                    this.currentParent = this.currentParent.Parent;

                    // If there is no valid parent, this is the "last" entry:
                    if (this.currentParent == null)
                    {
                        // Trace: Volume C, Directory a, File x, then three EndNodes. The first
                        // moves from a to C, the second to the root, and the third to the root's
                        // null parent, which ends the walk. The stream therefore needs one EndNode
                        // for each open container plus one for the root.
                        this.reachedEnd = true;
                        return false;
                    }

                    nodeType = AbstractBinaryManifestEntryReader.ReadNodeType(this.stream);
                }

                // Any node type other than these three throws InvalidDataException and stops the
                // enumeration.
                switch (nodeType)
                {
                    case BinaryNodeType.Volume:
                        this.ReadVolume();
                        break;
                    case BinaryNodeType.Directory:
                        this.ReadDirectory();
                        break;
                    case BinaryNodeType.File:
                        this.ReadFile();
                        break;
                    default:
                        throw new InvalidDataException(string.Format("Unexpected type in streamed manifest ({0}).", nodeType));
                }

                return true;
            }

            private void ReadVolume()
            {
                string name = AbstractBinaryManifestEntryReader.ReadName(this.stream);

                // A volume always attaches to the root, whatever currentParent was, and the
                // previous volume is dropped from the root.
                this.rootNode.ClearEntries();
                VolumeEntry volume = this.rootNode.AddVolume(name);
                this.manifestParser.ReadCommonFields(this.stream, volume);
                this.currentParent = volume;
                this.Current = volume;
            }

            private void ReadDirectory()
            {
                string name = AbstractBinaryManifestEntryReader.ReadName(this.stream);

                this.currentParent.ClearEntries();
                DirectoryEntry directory = this.currentParent.AddDirectoryEntry(name);
                // The entry is created first so that the parser fills in the new node in place.
                this.manifestParser.ReadCommonFields(this.stream, directory);
                this.currentParent = directory;
                this.Current = directory;
            }

            /// <summary>
            /// Files are leaves, so currentParent stays on the enclosing container and the next
            /// entry attaches beside this file.
            /// </summary>
            private void ReadFile()
            {
                string name = AbstractBinaryManifestEntryReader.ReadName(this.stream);

                this.currentParent.ClearEntries();
                FileEntry file = this.currentParent.AddFileEntry(name);
                this.manifestParser.ReadFileEntry(this.stream, file);
                this.Current = file;
            }

            public void Reset()
            {
                // The seek must land exactly after this version's header fields; with a wrong
                // ManifestFieldsLen, ReadNodeType would read header bytes as a node type.
                this.stream.Seek(HeaderLenBase + this.manifestParser.ManifestFieldsLen, SeekOrigin.Begin);
                this.currentParent = this.rootNode;
                this.Current = null;
            }

            /// <summary>
            /// Holds the most recently read node, or null before the first MoveNext.
            /// </summary>
            public ManifestNode Current { get; private set; }

            object IEnumerator.Current
            {
                get { return this.Current; }
            }

            /// <summary>
            /// Holds the volumes so that each volume has a parent. It has an empty name and no
            /// parent, so it adds nothing to a node's built Path.
            /// </summary>
            private class RootNode : EntryContainer
            {
                public RootNode()
                    : base(null, string.Empty)
                { }

                public override EntryType Type
                {
                    get { return EntryType.Manifest; }
                }

                public override void Accept(IManifestVisitor visitor)
                {
                    throw new NotSupportedException("Streaming manifest does not support visitors.");
                }

                /// <summary>
                /// Uses the protected name-keyed Add; ReadVolume clears the root first, so the key
                /// is always free.
                /// </summary>
                public VolumeEntry AddVolume(string volumeName)
                {
                    VolumeEntry newVolume = new VolumeEntry(this, volumeName);
                    this.Add(newVolume);
                    return newVolume;
                }
            }
        }
    }
}
