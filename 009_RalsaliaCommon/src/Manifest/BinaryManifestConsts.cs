namespace Ralsalia.Common.Manifest
{
    public static class BinaryManifestConsts
    {
        /// <summary>
        /// Two-byte header identifier that starts the binary manifest header; changing it makes
        /// every existing manifest unreadable.
        /// </summary>
        public const ushort HEADER_ID = 19784;

        /// <summary>
        /// The size field sits at byte offset 4 and is 4 bytes long, so SizePosition + SizeLen
        /// equals HeaderLen (4 + 4 = 8).
        /// </summary>
        public const int SizePosition = 4;
        public const int SizeLen = 4;
        public const int HeaderLen = 8;

        public const int NodeTypeLen = 1;

        // Note:
        // Accumulate version fields lengths. Do not simply write the raw length.
        // This helps to determine visually the offset of each of the version V4 fields in the binary manifest content.
        public const int ManifestFieldsLenV2 = 32;
        /// <summary>
        /// V2 block lengths in bytes; later versions build on these values, so editing them shifts
        /// every later offset.
        /// </summary>
        public const int FileFieldsLenV2 = 24;
        public const int CommonFieldsLenV2 = 38;

        /// <summary>
        /// Worked value: 32 + 4 = 36 bytes of manifest fields in V3.
        /// </summary>
        public const int ManifestFieldsLenV3 = ManifestFieldsLenV2 + 4; // multicast_addresssier ip = 4 (int32)
        /// <summary>
        /// Worked value: 38 + 5 = 43 bytes of common fields from V3 on.
        /// </summary>
        public const int CommonFieldsLenV3 = CommonFieldsLenV2 + 5; // skip_signature = 4 (int32) + skip_invisible = 1 (bool)

        /// <summary>
        /// The trailing int is dropped and a 1024-byte block is appended: (36 - 4) + 1024 = 1056
        /// bytes.
        /// </summary>
        public const int ManifestFieldsLenV4 = (ManifestFieldsLenV3 - sizeof(int)) + 1024;
        // rest = base image ids block.
        public const int ManifestFieldsBaseImagesOffsetV4 = ManifestFieldsLenV3 - sizeof(int); // multicast_address is replaced by an array of base images.
        /// <summary>
        /// Common fields do not change after V3; V4, V5 and V6 all reuse the 43-byte length.
        /// </summary>
        public const int CommonFieldsLenV4 = CommonFieldsLenV3;

        public const int ManifestFieldsLenV5 = 512; // reserves the same total amount as in V6
        /// <summary>
        /// Worked value: 36 - 4 + 8 = 40, and the users extra offset below is 40 + 12 = 52.
        /// </summary>
        public const int ManifestFieldsBaseImagesExtraOffsetV5 = ManifestFieldsLenV3 - sizeof (int) + 8;
        public const int ManifestFieldsUsersExtraOffsetV5 = ManifestFieldsBaseImagesExtraOffsetV5 + 12;
        public const int CommonFieldsLenV5 = CommonFieldsLenV3;
        // limitation of base images of V5
        public const int MaxBaseImagesInHeaderV5 = 2;
        

        public const int ManifestFieldsLenV6 = 512;
        /// <summary>
        /// Worked value: 36 - 4 + 12 = 44, so the V6 users extra offset is 44 + 12 = 56, four bytes
        /// past the V5 offset.
        /// </summary>
        public const int ManifestFieldsBaseImagesExtraOffsetV6 = ManifestFieldsLenV3 - sizeof(int) + 12;
        public const int ManifestFieldsUsersExtraOffsetV6 = ManifestFieldsBaseImagesExtraOffsetV6 + 12;
        public const int CommonFieldsLenV6 = CommonFieldsLenV3;

        public const int MaxBaseImagesInHeaderV6 = 2;
    }

    /// <summary>
    /// Values are stored on disk as a ushort; renumbering them breaks existing manifests.
    /// </summary>
    public enum BinaryManifestVersion : ushort
    {
        Version2 = 2,
        Version3 = 3,
        Version4 = 4,
        Version5 = 5,
        Version6 = 6,
        Version7 = 7
    };

    /// <summary>
    /// Byte tag written before each node; EndNode (0) marks the end of a node list.
    /// </summary>
    public enum BinaryNodeType : byte
    {
        EndNode = 0,
        Manifest = 1,
        Volume = 2,
        Directory = 3,
        File = 4,
        // The explorer's names for a directory's and a file's node, and a directory moved to an archive.
        Start = Directory,
        Name = File,
        StartArchived = 5
    };

    /// <summary>
    /// Unlike BinaryNodeType, this enum has no end marker, so Manifest is 0 and the two numberings
    /// do not line up.
    /// </summary>
    public enum EntryType
    {
        Manifest = 0,
        Volume,
        Directory,
        File,
        // Nodes of a registry hive shown as a manifest (the configurator's registry manifests).
        REG_VOLUME,
        REG_KEY,
        REG_VALUE,
        ArchivedDirectory
    };

    /// <summary>
    /// Byte tag for the extra info that follows a node; None (0) means there is no extra block.
    /// </summary>
    public enum ExtraNodeInfoType : byte
    {
        None = 0x00,
        // EFS info
        EfsInfo = 0x01,
        // A registry value attached to a node (the configurator's registry manifests)
        RegistryValue = 0x02,
    };

    public interface IBinaryManifestEntryReader
    {
        IManifest ReadManifestHeader(System.IO.Stream inStream);

        void ReadManifestData(System.IO.Stream inStream, IManifest manifest);

        void ReadEntry(System.IO.Stream inStream, EntryContainer entry);

        void ReadFileEntry(System.IO.Stream inStream, FileEntry entry);

        void ReadCommonFields(System.IO.Stream inStream, ManifestNode entry);

        /// <summary>
        /// The length depends on the manifest version the reader handles, for example 43 bytes of
        /// common fields from V3 on.
        /// </summary>
        int ManifestFieldsLen { get; }
    }

    public interface IBfsStreamingEnumerator : System.Collections.Generic.IEnumerator<ManifestNode>, System.IDisposable
    {
        /// <summary>
        /// Gives an enumerator over the children of the current node, so a caller can descend level
        /// by level.
        /// </summary>
        IBfsStreamingEnumerator SubEntriesEnumerator();
    }

    public interface IManifest : IStreamingManifest
    {
        bool RemoveEntry(string entryName);

        System.Collections.Generic.ICollection<ManifestNode> Volumes { get; }

        /// <summary>
        /// Returns the manifest node associated with the path.
        /// The method assumes given path is ordinal, so it does not translate 8.3 ntfs links, which can occur if path came from
        /// within the driver and is not properly normalized.
        /// Also, the method does not handle CVD redirection, so if given path is one that is normally redirected to another, the 
        /// returned node will not be the 'correct' one.
        /// </summary>
        /// <param name="absolutePath">Path to check, must be absolute</param>
        /// <returns>Found manifest node, or null if no entry exists that matches given path</returns>
        ManifestNode GetNode(string absolutePath);

        VolumeEntry AddVolume(string volumeName);

        void InsertNodeCopy(ManifestNode entry, ManifestOperation op);
        ManifestNode InsertDirectNodeCopy(ManifestNode entry, ManifestOperation op);
        void SignManifest();
        void CalculateManifestStatistics();
    }

    public interface IManifestCachingUtils
    {
        Ralsalia.Common.Signatures.Signature GetManifestSignature(Ralsalia.Common.FileSystem.IFileOpener fileOpener);

        long GetManifestSize(Ralsalia.Common.FileSystem.IFileOpener fileOpener);

        IManifest ReadManifest(Ralsalia.Common.FileSystem.IFileOpener fileOpener);

        byte[] ReadManifestRaw(Ralsalia.Common.FileSystem.IFileOpener fileOpener);
    }

    public interface IManifestReader
    {
        IBinaryManifestEntryReader CreateEntryReader(System.IO.Stream inStream);

        IManifest Read(System.IO.Stream inStream);
    }

    public interface IManifestVisitor
    {
        void Visit(Manifest manifest);
        void Visit(VolumeEntry volume);
        void Visit(DirectoryEntry dir);
        void Visit(FileEntry file);
    }

    public interface IManifestWriter
    {
        void Write(IManifest manifest, System.IO.Stream outStream);
    }

    public interface IStreamingManifest : System.Collections.Generic.IEnumerable<ManifestNode>
    {
        uint TotalFileCount { get; }

        uint TotalDataCount { get; }

        ulong TotalFileSize { get; }

        ulong TotalEncryptedFileSize { get; }

        uint TotalEncryptedFileCount { get; }

        Ralsalia.Common.Signatures.Signature UniqueIdentifier { get; }

        System.Collections.Generic.IList<int> BaseImageIds { get; }

        bool InMemory { get; }
    }

    public interface IStreamingWriteManifest : System.IDisposable
    {
        void InsertNode(ManifestNode node, int source);
        void InsertNode(ManifestNode node, ManifestOperation op);
        void InsertNode(ManifestNode node, ManifestContent content, int source);
        void InsertNode(ManifestNode node, ManifestOperation op, ManifestContent content);
        void InsertNode(ManifestNode node, ManifestOperation op, ManifestContent content, uint priority);
        void InsertNode(ManifestNode node, ManifestOperation op, ManifestContent content, Ralsalia.Common.Signatures.Signature dataSignature, Ralsalia.Common.Signatures.Signature metaSignature, uint priority, int source);
        void InsertNodeDataOverride(ManifestNode node, ManifestOperation op, ManifestContent content, Ralsalia.Common.Signatures.Signature dataSignature);
        void InsertNodeMetaOverride(ManifestNode node, ManifestOperation op, ManifestContent content, Ralsalia.Common.Signatures.Signature metaSignature);
        void FinalizeManifest();

        Ralsalia.Common.Signatures.Signature UniqueId { get; }

        ulong TotalFileSize { get; }

        ulong TotalEncryptedFileSize { get; }
        uint TotalEncryptedFileCount { get; }

        uint TotalDataCount { get; }

        uint TotalFileCount { get; }
    }

    /// <summary>
    /// Bit flags: Both is Data | Meta (0x01 | 0x02 = 0x03); Offline is a separate bit and can be
    /// combined with the others.
    /// </summary>
    [System.Flags]
    public enum ManifestContent : byte
    {
        None = 0x00,
        Data = 0x01,
        Meta = 0x02,
        Both = 0x03,
        Offline = 0x04   // The content is unknown since we don't have access to a remote server.
    }

    /// <summary>
    /// Values are bytes with implicit numbering starting at 0; reordering changes the stored
    /// values.
    /// </summary>
    public enum ManifestOperation : byte
    {
        Add,
        MovedToBi,
        OutOfBi,
        Update,
        Delete,
        Nop,
        Skip,
        // Given to the manifest signer for a parent that the streaming writer adds on its own;
        // such a parent is written as Nop.
        CretaeParents
    }
}
