/*
 * Gives file system implementations a common base. Each convenience streaming overload fills in
 * default mode, access, share and flag values and ends in one abstract OpenFile. A subclass
 * implements that OpenFile along with the move, copy, delete, listing, existence, size, time and
 * metadata members. CopyMetaData is built only from the abstract GetMetadata and SetMetadata, so
 * subclasses get it without extra code. ReadBufferedByte is a static helper that reads one byte at
 * a time through a caller-owned buffer, whose position and fill level live in the caller's
 * variables.
 */
namespace Ralsalia.Common.FileSystem
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// Basic functionality for a file system object. Do not subclass this abstract class directly,
    /// use <see cref="IFileSystem" />.
    /// </summary>
    /// <seealso cref="Ralsalia.Common.FileSystem.IFileSystem" />
    public abstract class FileSystemCommonBase : IFileSystem
    {
        #region Streaming

        /// <inheritdoc />
        public virtual IFileStream CreateFile(FileProperties properties)
        {
            // FileMode.Create makes the file or truncates an existing one. The stream is
            // read-write and shares nothing while it is open.
            return OpenFile(properties, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
        }

        /// <inheritdoc />
        public virtual IFileStream CreateFile(FileProperties properties, FileStreamFlags flags)
        {
            // Same defaults as the overload above, with caller-chosen flags passed through.
            return OpenFile(properties, FileMode.Create, FileAccess.ReadWrite, FileShare.None, flags);
        }

        /// <inheritdoc />
        public virtual IFileStream OpenFileRead(FileProperties properties)
        {
            // Open fails if the file is absent. Other handles may read concurrently but not write.
            const FileMode openMode = FileMode.Open;
            const FileAccess accessMask = FileAccess.Read;
            const FileShare shareMode = FileShare.Read;

            return OpenFile(properties, openMode, accessMask, shareMode);
        }

        /// <inheritdoc />
        public virtual IFileStream OpenFile(FileProperties properties, FileMode openMode, FileAccess accessMask)
        {
            // Defaults to letting others read the file while it is open.
            return OpenFile(properties, openMode, accessMask, FileShare.Read);
        }

        /// <inheritdoc />
        public virtual IFileStream OpenFile(FileProperties properties, FileMode openMode, FileAccess accessMask, FileShare shareMode)
        {
            // Every overload ends in the five-argument OpenFile, with FileStreamFlags.None unless
            // flags were given, so subclasses implement only that form.
            return OpenFile(properties, openMode, accessMask, shareMode, FileStreamFlags.None);
        } // OpenFile

        /// <inheritdoc />
        public abstract IFileStream OpenFile(FileProperties properties,
                                             FileMode openMode,
                                             FileAccess accessMask,
                                             FileShare shareMode,
                                             FileStreamFlags flags);

        #endregion

        #region Move and Copy

        /// <inheritdoc />
        public abstract void MoveFile(FileProperties srcProperties, string dstPath);

        /// <inheritdoc />
        public abstract void MoveDir(string srcPath, string dstPath);

        /// <inheritdoc />
        public virtual void CopyMetaData(FileProperties srcProperties, string dstPath)
        {
            // The destination properties are built from dstPath and the source's signature. Only
            // metadata is read and written here; file contents are not copied.
            var dstProperties = FileProperties.MetaData(dstPath, srcProperties.signature);
            SetMetadata(dstProperties, GetMetadata(srcProperties));
        }

        /// <inheritdoc />
        public abstract void CopyFile(FileProperties properties, string dstPath);
        #endregion

        #region Delete, Create and Open

        /// <inheritdoc />
        public abstract bool DeleteFile(FileProperties properties);

        /// <inheritdoc />
        public abstract void DeleteDir(FileProperties properties, bool recursive);

        /// <inheritdoc />
        public abstract IFileStream OpenExistingFile(FileProperties properties, FileAccess access);

        /// <inheritdoc />
        public abstract void CreateDirectory(FileProperties properties);

        #endregion

        #region Enumerate, List and Existence

        /// <inheritdoc />
        public abstract List<string> ListFiles(string dirPath);

        /// <inheritdoc />
        public abstract List<string> ListDirectories(string dirPath);

        /// <inheritdoc />
        public abstract IEnumerable<FileEntryInfo> EnumerateDirectoryContents(string dirPath);

        /// <inheritdoc />
        public abstract List<string> EnumerateStreams(FileProperties properties);

        /// <inheritdoc />
        public abstract bool Exists(FileProperties properties);

        /// <inheritdoc />
        public abstract bool IsDir(string dirPath);

        #endregion

        #region Misc

        /// <inheritdoc />
        public static int ReadBufferedByte(IFileStream inputStream, byte[] buffer, ref int pos, ref int end)
        {
            // Returns the next byte as 0 to 255, or -1 at end of stream. The caller keeps pos and
            // end between calls. They should start equal (for example both 0) so that the first
            // call fills the buffer.
            int ch;
            if (pos < end)
            {
                // Catches an end value larger than the buffer and reports the positions, instead
                // of failing with a bare index error.
                if (pos < buffer.Length)
                {
                    ch = buffer[pos++];
                }
                else
                {
                    throw new InvalidOperationException("Read out of bounds, pos " + pos + " length " + buffer.Length + " end: " + end);
                }
            }
            else
            {
                // Buffer used up, so refill it from the start. With a 4-byte buffer over a 6-byte
                // stream, the first refill sets end to 4 and bytes 0 to 3 are handed out. The next
                // refill sets end to 2, and the one after reads 0 and returns -1.
                pos = 0;
                end = inputStream.Read(buffer, 0, buffer.Length);
                if (end <= 0)
                {
                    // pos stays 0 and end keeps the Read result, so any later call tries Read
                    // again and returns -1 while the stream stays drained.
                    return (-1);
                }
                ch = buffer[pos++];
            }
            return ch;
        }

        #endregion

        #region Get and Set

        /// <inheritdoc />
        public abstract long GetFileSize(FileProperties properties);

        /// <inheritdoc />
        public abstract void SetFileSize(FileProperties properties, long fileSize);

        /// <inheritdoc />
        public abstract FileTimes GetFileTimes(FileProperties properties);

        /// <inheritdoc />
        public abstract MetaData GetMetadata(FileProperties properties);

        /// <inheritdoc />
        public abstract void SetMetadata(FileProperties properties, MetaData metaData);

        /// <inheritdoc />
        public abstract FileSystemId Id { get; }

        #endregion
    } // FileSystemCommonBase
}
