/*
 * Wraps another IFileSystem and encodes every incoming path through an IPathConverter, so callers
 * use one naming scheme while the wrapped store sees the encoded form. Each operation either
 * encodes its path strings or clones the FileProperties with an encoded path, then forwards the
 * call. Names returned by listings are decoded against the encoded directory. Opened streams are
 * wrapped so they report the caller's original path. The Id is taken from the wrapped system.
 */
namespace Ralsalia.Common.FileSystem
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Converts paths in different ways.
    /// </summary>
    /// <seealso cref="Ralsalia.Common.FileSystem.FileSystemCommonBase" />
    public class PathConvertingFileSystem : FileSystemCommonBase
    {
        private readonly IFileSystem underlyingFileSystem;
        private readonly IPathConverter converter;

        /// <summary>
        /// Initializes a new instance of the <see cref="PathConvertingFileSystem"/> class.
        /// </summary>
        /// <param name="underlyingFileSystem">The underlying file system which will handle requests.</param>
        /// <param name="converter">The <see cref="IPathConverter" /> object which will be used.</param>
        public PathConvertingFileSystem(IFileSystem underlyingFileSystem, IPathConverter converter)
        {
            this.underlyingFileSystem = underlyingFileSystem;
            this.converter = converter;
        }

        /// <summary>
        /// Gets the converted path.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>The converted path.</returns>
        public string GetConvertedPath(string path)
        {
            // Null passes through without reaching the converter.
            return path == null ? null : converter.Encode(path);
        }

        private FileProperties GetConvertedFileProperties(FileProperties properties)
        {
            // Only the path is replaced by its encoded form. The caller's own properties object is
            // still used afterwards for its original path, as in OpenFile.
            return properties.Clone(GetConvertedPath(properties.path), false);
        }

        /// <inheritdoc />
        public override IFileStream OpenFile(FileProperties properties, FileMode openMode, FileAccess accessMask, FileShare shareMode, FileStreamFlags flags)
        {
            var fileStream = underlyingFileSystem.OpenFile(GetConvertedFileProperties(properties), openMode, accessMask, shareMode, flags);
            // The decorator receives the unencoded path, so the returned stream reports the name
            // the caller asked for. A null stream from the wrapped system comes back as null.
            return fileStream == null ? null : new FileStreamDecorator(properties.path, fileStream);
        }

        /// <inheritdoc />
        public override void MoveFile(FileProperties srcProperties, string dstPath)
        {
            // Both source and destination are encoded, so the move happens entirely within the
            // wrapped system's naming.
            underlyingFileSystem.MoveFile(GetConvertedFileProperties(srcProperties), GetConvertedPath(dstPath));
        }

        /// <inheritdoc />
        public override void MoveDir(string srcPath, string dstPath)
        {
            underlyingFileSystem.MoveDir(GetConvertedPath(srcPath), GetConvertedPath(dstPath));
        }

        /// <inheritdoc />
        public override bool DeleteFile(FileProperties properties)
        {
            return underlyingFileSystem.DeleteFile(GetConvertedFileProperties(properties));
        }

        /// <inheritdoc />
        public override void DeleteDir(FileProperties properties, bool recursive)
        {
            underlyingFileSystem.DeleteDir(GetConvertedFileProperties(properties), recursive);
        }

        /// <inheritdoc />
        public override void SetFileSize(FileProperties properties, long fileSize)
        {
            underlyingFileSystem.SetFileSize(GetConvertedFileProperties(properties), fileSize);
        }

        /// <inheritdoc />
        public override bool Exists(FileProperties properties)
        {
            return underlyingFileSystem.Exists(GetConvertedFileProperties(properties));
        }

        /// <inheritdoc />
        public override bool IsDir(string dirPath)
        {
            return underlyingFileSystem.IsDir(GetConvertedPath(dirPath));
        }

        /// <inheritdoc />
        public override FileTimes GetFileTimes(FileProperties properties)
        {
            return underlyingFileSystem.GetFileTimes(GetConvertedFileProperties(properties));
        }

        /// <inheritdoc />
        public override MetaData GetMetadata(FileProperties properties)
        {
            return underlyingFileSystem.GetMetadata(GetConvertedFileProperties(properties));
        }

        /// <inheritdoc />
        public override void SetMetadata(FileProperties properties, MetaData metaData)
        {
            underlyingFileSystem.SetMetadata(GetConvertedFileProperties(properties), metaData);
        }

        /// <inheritdoc />
        public override IFileStream OpenExistingFile(FileProperties properties, FileAccess access)
        {
            var fileStream = underlyingFileSystem.OpenExistingFile(GetConvertedFileProperties(properties), access);
            // Same wrapping as OpenFile: the caller's path goes to the decorator, and a null
            // stream stays null.
            return fileStream == null ? null : new FileStreamDecorator(properties.path, fileStream);
        }

        /// <inheritdoc />
        public override void CreateDirectory(FileProperties properties)
        {
            underlyingFileSystem.CreateDirectory(GetConvertedFileProperties(properties));
        }

        /// <inheritdoc />
        public override void CopyFile(FileProperties properties, string dstPath)
        {
            underlyingFileSystem.CopyFile(GetConvertedFileProperties(properties), GetConvertedPath(dstPath));
        }

        /// <inheritdoc />
        public override FileSystemId Id
        {
            // The wrapper and its target report the same Id.
            get { return underlyingFileSystem.Id; }
        }

        /// <inheritdoc />
        public override long GetFileSize(FileProperties properties)
        {
            return underlyingFileSystem.GetFileSize(GetConvertedFileProperties(properties));
        }

        /// <inheritdoc />
        public override List<string> ListFiles(string dirPath)
        {
            var encodedBase = converter.Encode(dirPath);
            // The wrapped system returns encoded names, and each is decoded relative to the
            // encoded directory back into the caller's form. ToList runs the listing and decoding
            // at once.
            return underlyingFileSystem.ListFiles(encodedBase).Select(encodedResult => converter.Decode(encodedBase, encodedResult)).ToList();
        }

        /// <inheritdoc />
        public override List<string> ListDirectories(string dirPath)
        {
            var encodedBase = GetConvertedPath(dirPath);
            // Same encode-list-decode round trip as ListFiles, for subdirectory names.
            return underlyingFileSystem.ListDirectories(encodedBase).Select(encodedResult => converter.Decode(encodedBase, encodedResult)).ToList();
        }

        /// <inheritdoc />
        public override IEnumerable<FileEntryInfo> EnumerateDirectoryContents(string dirPath)
        {
            // decodedPath holds the encoded directory path, which is the base that Decode needs.
            var decodedPath = GetConvertedPath(dirPath);
            // Lazy query: the wrapped enumeration runs only when the result is iterated, and again
            // on each iteration. Each entry is cloned with a decoded name, so its size, times and
            // signatures pass through unchanged.
            return from encodedResult in underlyingFileSystem.EnumerateDirectoryContents(decodedPath)
                   select encodedResult.CloneWithDifferentName(converter.Decode(decodedPath, encodedResult.Name));
        }

        /// <inheritdoc />
        public override List<string> EnumerateStreams(FileProperties properties)
        {
            // Stream names come back exactly as the wrapped system gives them, without decoding.
            return underlyingFileSystem.EnumerateStreams(GetConvertedFileProperties(properties));
        }
    }
}
