using System;
using System.Collections.Generic;
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common.Volumes;

namespace Ralsalia.Server.Common.FileSystem
{
    /// <summary>
    /// The volume's single-instance store: each data entry is kept once, under its signature, as
    /// "SIS\&lt;2 hex&gt;\&lt;2 hex&gt;\&lt;28 hex&gt;", behind a <see cref="SisHeader"/>. A file of plain data is a
    /// link at its own path: a header flagged as pointer, naming the entry's signature and length (an
    /// empty file stays empty); the entry counts its links. A file's meta data is kept once too, under
    /// "MetaSIS". Disk-only files (manifests, settings) are kept as they are.
    /// </summary>
    public class DedupFileSystem : FileSystemCommonBase, IDedupFileSystem
    {
        public const string MetaSisRoot = "MetaSIS";
        private const string TempRoot = SisRoot + @"\Temp";
        private const string LostAndFoundRoot = "LostAndFound";
        private const ushort HeaderVersion = 1;

        private readonly IFileSystem fileSystem;
        private readonly IRefCountUpdater refCountUpdater;
        private readonly IPersistentSisEntriesCache metaCache;

        public DedupFileSystem(IDedupFileSystemCreationContext context)
        {
            fileSystem = context.FileSystem;
            refCountUpdater = context.RefCountUpdater;
            metaCache = context.SisGen2MetaCache;
        }

        public static string GetMetaSisPath(Signature signature)
        {
            return MetaSisRoot + GetSisPath(signature).Substring(SisRoot.Length);
        }

        private static SisHeader.ContextHint GetContextHint(PvdId cvdId)
        {
            return new SisHeader.ContextHint(cvdId == null ? (byte)0 : (byte)(cvdId.Id % 255 + 1));
        }

        private static bool IsPlainData(FileProperties properties)
        {
            return properties.type == FileType.PlainData;
        }

        public override FileSystemId Id
        {
            get { return fileSystem.Id; }
        }

        /// <summary>
        /// Whether the store holds the data of this signature.
        /// </summary>
        public bool Exists(Signature signature)
        {
            return fileSystem.Exists(new FileProperties { path = GetSisPath(signature), type = FileType.PlainData });
        }

        /// <summary>
        /// The header of the link at the path; null for a missing or empty file, or one that is no
        /// link (a disk-only file).
        /// </summary>
        private SisHeader ReadLink(string path)
        {
            using (IFileStream stream = fileSystem.OpenFileRead(FileProperties.DiskOnly(path)))
            {
                if (stream == null || stream.Length < SisHeader.Size)
                {
                    return null;
                }
                try
                {
                    SisHeader header = ReadHeader(stream);
                    return header.IsPointer ? header : null;
                }
                catch (ApplicationException)
                {
                    return null;
                }
            }
        }

        private void WriteLink(string path, Signature signature, long length)
        {
            using (IFileStream stream = fileSystem.CreateFile(FileProperties.DiskOnly(path)))
            {
                if (length > 0)
                {
                    byte[] header = new SisHeader(HeaderVersion, (ushort)SisHeader.HeaderFlags.PointTo_DiffFile, 0, null, signature, length).ToByteArray();
                    stream.Write(header, 0, header.Length);
                }
            }
        }

        /// <summary>
        /// The data of the entry, after its header; null when the store lacks it.
        /// </summary>
        private IFileStream OpenEntryData(Signature signature, string path)
        {
            IFileStream stream = fileSystem.OpenFile(new FileProperties { path = GetSisPath(signature), type = FileType.PlainData },
                                                     FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return stream == null ? null : new EntryDataStream(path, stream);
        }

        public override IFileStream OpenFile(FileProperties properties, FileMode openMode, FileAccess accessMask, FileShare shareMode, FileStreamFlags flags)
        {
            if (!IsPlainData(properties))
            {
                return fileSystem.OpenFile(properties, openMode, accessMask, shareMode, flags);
            }
            if (openMode == FileMode.Create || openMode == FileMode.CreateNew)
            {
                string tempPath = TempRoot + @"\" + Guid.NewGuid().ToString("N");
                IFileStream temp = fileSystem.OpenFile(FileProperties.DiskOnly(tempPath), FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, flags);
                return new EntryWriteStream(this, properties.path, tempPath, temp);
            }
            if (properties.path == null)
            {
                return OpenEntryData(properties.signature, null);
            }
            using (IFileStream link = fileSystem.OpenFile(FileProperties.DiskOnly(properties.path), FileMode.Open, FileAccess.Read, shareMode, flags))
            {
                if (link == null || link.Length == 0)
                {
                    return link == null ? null : fileSystem.OpenFileRead(FileProperties.DiskOnly(properties.path));
                }
                SisHeader header = ReadHeader(link);
                IFileStream data = OpenEntryData(header.DataSig, properties.path);
                if (data == null)
                {
                    throw new SisEntryNotFoundException(GetSisPath(header.DataSig));
                }
                return data;
            }
        }

        /// <summary>
        /// Takes the data a new file was written with into the store, and leaves a link to it at
        /// the file's path.
        /// </summary>
        private void Commit(string path, string tempPath, IFileStream temp)
        {
            long length = temp.Length - SisHeader.Size;
            if (length <= 0)
            {
                temp.Dispose();
                fileSystem.DeleteFile(FileProperties.DiskOnly(tempPath));
                WriteLink(path, Signature.EmptySignature, 0);
                return;
            }
            temp.Seek(SisHeader.Size);
            Signature signature = SignatureCalc.CalculateSignatureFromStream(temp, length);
            if (refCountUpdater.TryIncrementRefCount(signature, GetContextHint(null)))
            {
                temp.Dispose();
                fileSystem.DeleteFile(FileProperties.DiskOnly(tempPath));
            }
            else
            {
                temp.Seek(0);
                byte[] header = new SisHeader(HeaderVersion, 0, 1, null, signature, length).ToByteArray();
                temp.Write(header, 0, header.Length);
                temp.Dispose();
                fileSystem.MoveFile(FileProperties.DiskOnly(tempPath), GetSisPath(signature));
            }
            WriteLink(path, signature, length);
        }

        public override void MoveFile(FileProperties srcProperties, string dstPath)
        {
            fileSystem.MoveFile(srcProperties, dstPath);
        }

        public override void MoveDir(string srcPath, string dstPath)
        {
            fileSystem.MoveDir(srcPath, dstPath);
        }

        public override void CopyFile(FileProperties properties, string dstPath)
        {
            SisHeader link = IsPlainData(properties) ? ReadLink(properties.path) : null;
            if (link != null)
            {
                refCountUpdater.IncrementRefCount(link.DataSig, GetContextHint(null));
            }
            fileSystem.CopyFile(properties, dstPath);
        }

        /// <summary>
        /// Deletes the file; the entry its link names loses a reference.
        /// </summary>
        public override bool DeleteFile(FileProperties properties)
        {
            SisHeader link = IsPlainData(properties) ? ReadLink(properties.path) : null;
            bool deleted = fileSystem.DeleteFile(properties);
            if (deleted && link != null)
            {
                refCountUpdater.DecrementRefCount(link.DataSig);
            }
            return deleted;
        }

        public override void DeleteDir(FileProperties properties, bool recursive)
        {
            if (recursive)
            {
                foreach (string file in fileSystem.ListFiles(properties.path))
                {
                    DeleteFile(new FileProperties { path = StringUtils.ConcatPath(properties.path, file), type = FileType.PlainData });
                }
                foreach (string dir in fileSystem.ListDirectories(properties.path))
                {
                    DeleteDir(FileProperties.DiskOnly(StringUtils.ConcatPath(properties.path, dir)), true);
                }
            }
            fileSystem.DeleteDir(properties, recursive);
        }

        public override IFileStream OpenExistingFile(FileProperties properties, FileAccess access)
        {
            return fileSystem.OpenExistingFile(properties, access);
        }

        public override void CreateDirectory(FileProperties properties)
        {
            fileSystem.CreateDirectory(properties);
        }

        public override List<string> ListFiles(string dirPath)
        {
            return fileSystem.ListFiles(dirPath);
        }

        public override List<string> ListDirectories(string dirPath)
        {
            return fileSystem.ListDirectories(dirPath);
        }

        public override IEnumerable<FileEntryInfo> EnumerateDirectoryContents(string dirPath)
        {
            return fileSystem.EnumerateDirectoryContents(dirPath);
        }

        public override List<string> EnumerateStreams(FileProperties properties)
        {
            return fileSystem.EnumerateStreams(properties);
        }

        public override bool Exists(FileProperties properties)
        {
            return properties.path == null ? Exists(properties.signature) : fileSystem.Exists(properties);
        }

        public override bool IsDir(string dirPath)
        {
            return fileSystem.IsDir(dirPath);
        }

        public override long GetFileSize(FileProperties properties)
        {
            if (!IsPlainData(properties))
            {
                return fileSystem.GetFileSize(properties);
            }
            SisHeader link = ReadLink(properties.path);
            return link == null ? fileSystem.GetFileSize(properties) : link.DataLen;
        }

        public override void SetFileSize(FileProperties properties, long fileSize)
        {
            fileSystem.SetFileSize(properties, fileSize);
        }

        public override FileTimes GetFileTimes(FileProperties properties)
        {
            return fileSystem.GetFileTimes(properties);
        }

        /// <summary>
        /// Meta data asked for by its signature comes from the meta store; else it is the file's own.
        /// </summary>
        public override MetaData GetMetadata(FileProperties properties)
        {
            if (properties.type != FileType.MetaData || properties.signature.IsNull)
            {
                return fileSystem.GetMetadata(properties);
            }
            using (IFileStream stream = fileSystem.OpenFileRead(FileProperties.DiskOnly(GetMetaSisPath(properties.signature))))
            {
                if (stream == null)
                {
                    return properties.path == null ? null : fileSystem.GetMetadata(properties);
                }
                var bytes = new byte[stream.Length];
                int read = 0;
                while (read < bytes.Length)
                {
                    int count = stream.Read(bytes, read, bytes.Length - read);
                    if (count <= 0)
                    {
                        break;
                    }
                    read += count;
                }
                return MetaData.Deserialize(bytes);
            }
        }

        public override void SetMetadata(FileProperties properties, MetaData metaData)
        {
            fileSystem.SetMetadata(properties, metaData);
        }

        #region IDedupIndex

        /// <summary>
        /// Links the path to data the store already holds; NotFound when it holds none.
        /// </summary>
        public CreationResult CreateCopy(Signature signature, string dstPath, MetaData metaData, long sizeHint, PvdId cvdId)
        {
            if (signature.IsEmpty)
            {
                WriteLink(dstPath, signature, 0);
            }
            else
            {
                if (!refCountUpdater.TryIncrementRefCount(signature, GetContextHint(cvdId)))
                {
                    return CreationResult.NotFound;
                }
                using (IFileStream entry = fileSystem.OpenFileRead(new FileProperties { path = GetSisPath(signature), type = FileType.PlainData }))
                {
                    WriteLink(dstPath, signature, entry == null ? sizeHint : ReadHeader(entry).DataLen);
                }
            }
            if (metaData != null)
            {
                fileSystem.SetMetadata(FileProperties.DiskOnly(dstPath), metaData);
            }
            return CreationResult.Copied;
        }

        public DedupIndexFileInfo GetDedupIndexFileInfo(FileProperties properties)
        {
            SisHeader link = ReadLink(properties.path);
            if (link != null)
            {
                return new DedupIndexFileInfo(link.DataSig, link.DataLen);
            }
            return fileSystem.Exists(properties) && fileSystem.GetFileSize(properties) == 0 ? new DedupIndexFileInfo(Signature.EmptySignature, 0) : null;
        }

        /// <summary>
        /// A named stream of the store's entry of the file's data (e.g. its cached hashes).
        /// </summary>
        public IFileStream OpenStream(FileProperties properties, string streamName, FileMode openMode, FileAccess accessMask, FileShare shareMode, FileStreamFlags flags)
        {
            Signature signature = properties.signature;
            if (signature.IsNull)
            {
                SisHeader link = ReadLink(properties.path);
                if (link == null)
                {
                    return null;
                }
                signature = link.DataSig;
            }
            return fileSystem.OpenFile(FileProperties.DiskOnly(GetSisPath(signature) + streamName), openMode, accessMask, shareMode, flags);
        }

        /// <summary>
        /// Whether the file's data is a GEN2 entry (kept for good, its count no longer kept).
        /// </summary>
        public SisCheckResult CheckGen2Data(FileProperties properties)
        {
            Signature signature = properties.signature;
            if (signature.IsNull)
            {
                SisHeader link = ReadLink(properties.path);
                if (link == null)
                {
                    return SisCheckResult.NotFound;
                }
                signature = link.DataSig;
            }
            using (IFileStream entry = fileSystem.OpenFileRead(new FileProperties { path = GetSisPath(signature), type = FileType.PlainData }))
            {
                return entry != null && ReadHeader(entry).IsGen2 ? SisCheckResult.Found : SisCheckResult.NotFound;
            }
        }

        /// <summary>
        /// The data, by its signature where the properties name one (the store's entry), else
        /// through the file at the path.
        /// </summary>
        public IFileStream OpenFileRead(FileProperties properties, bool param)
        {
            if (IsPlainData(properties) && !properties.signature.IsNull)
            {
                return properties.signature.IsEmpty ? null : OpenEntryData(properties.signature, properties.path);
            }
            return OpenFileRead(properties);
        }

        public SisCheckResult CheckMetadata(FileProperties properties)
        {
            SisCheckResult cached = metaCache == null ? SisCheckResult.NotFound : metaCache.GetCachedResult(properties.signature);
            if (cached != SisCheckResult.NotFound)
            {
                return cached;
            }
            return fileSystem.Exists(FileProperties.DiskOnly(GetMetaSisPath(properties.signature))) ? SisCheckResult.Found : SisCheckResult.NotFound;
        }

        /// <summary>
        /// Keeps the meta data in the meta store, under its signature, once.
        /// </summary>
        public void InsertMetaToSis(FileProperties properties, MetaData metadata)
        {
            Signature signature = properties.signature.IsNull ? SignatureCalc.CalculateSignature(metadata) : properties.signature;
            string path = GetMetaSisPath(signature);
            if (fileSystem.Exists(FileProperties.DiskOnly(path)))
            {
                return;
            }
            byte[] bytes = metadata.Serialize();
            using (IFileStream stream = fileSystem.CreateFile(FileProperties.DiskOnly(path)))
            {
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        public void MoveToLostAndFound(FileProperties properties)
        {
            fileSystem.MoveFile(properties, StringUtils.ConcatPath(LostAndFoundRoot, properties.path));
        }

        /// <summary>
        /// This store keeps no second-generation (SIS2) data: the vane file system over it does.
        /// </summary>
        public bool ExistsInSis2(FileProperties properties)
        {
            return false;
        }

        #endregion

        public bool TryRecoverAfterError()
        {
            return refCountUpdater.TryRecoverAfterError();
        }

        public void ForceFlush(Action completionCallback)
        {
            refCountUpdater.ForceFlush(completionCallback);
        }

        /// <summary>
        /// An entry's data: the entry read past its header.
        /// </summary>
        private class EntryDataStream : FileStreamDecorator
        {
            public EntryDataStream(string path, IFileStream entry)
                : base(path, entry)
            {
                entry.Seek(SisHeader.Size);
            }

            public override void Seek(long offset)
            {
                srcStream.Seek(offset + SisHeader.Size);
            }

            public override long Length
            {
                get { return srcStream.Length - SisHeader.Size; }
            }

            public override long Position
            {
                get { return srcStream.Position - SisHeader.Size; }
            }
        }

        /// <summary>
        /// A new file's data, written into a temporary entry (room left for its header) that goes
        /// into the store when the stream is closed.
        /// </summary>
        private class EntryWriteStream : EntryDataStream
        {
            private readonly DedupFileSystem owner;
            private readonly string tempPath;
            private bool committed;

            public EntryWriteStream(DedupFileSystem owner, string path, string tempPath, IFileStream temp)
                : base(path, PadHeader(temp))
            {
                this.owner = owner;
                this.tempPath = tempPath;
            }

            private static IFileStream PadHeader(IFileStream temp)
            {
                temp.Write(new byte[SisHeader.Size], 0, SisHeader.Size);
                return temp;
            }

            private void Commit()
            {
                if (!committed)
                {
                    committed = true;
                    owner.Commit(path, tempPath, srcStream);
                }
            }

            public override void Close()
            {
                Commit();
            }

            public override void Close(Action<IoStatus> onCloseStreamComplete)
            {
                Commit();
                onCloseStreamComplete(IoStatus.Success);
            }

            public override void Dispose()
            {
                Commit();
            }
        }

        public const string SisRoot = "SIS";

        public static string GetSisPath(Signature signature)
        {
            string hex = signature.ToString();
            return SisRoot + "\\" + hex.Substring(0, 2) + "\\" + hex.Substring(2, 2) + "\\" + hex.Substring(4);
        }

        /// <summary>
        /// Reads the header at the stream's position (its start for an entry just opened).
        /// </summary>
        public static SisHeader ReadHeader(IFileStream stream)
        {
            var bytes = new byte[SisHeader.Size];
            int read = 0;
            while (read < bytes.Length)
            {
                int count = stream.Read(bytes, read, bytes.Length - read);
                if (count <= 0)
                {
                    break;
                }
                read += count;
            }
            return SisHeader.FromByteArray(bytes);
        }
    }
}
