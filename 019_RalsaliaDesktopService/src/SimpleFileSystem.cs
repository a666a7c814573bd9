/*
 * Opens real files by their given paths through Win32 handles, with no path translation. Reads
 * open an existing file and writes create or truncate one; both come back as unthrottled streams
 * under the real file system id. Every other member either throws NotSupportedException or, for
 * OpenExistingFile, returns null.
 */
using System;
using System.ComponentModel;
using System.IO;
using Microsoft.Win32.SafeHandles;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Desktop.Common;
using static Ralsalia.Desktop.T;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Provides read and create access to files on the real file system.
    /// </summary>
    public class SimpleFileSystem : IFileOpener, IFileCreator
    {
        private const uint FileGenericRead = 0x00120089;
        private const uint FileGenericWrite = 0x00120116;
        private const uint FileShareRead = 0x00000001;
        private const uint CreateAlways = 2;
        private const uint OpenExisting = 3;
        private const uint FileFlagWriteThrough = 0x80000000;
        private const uint FileFlagBackupSemantics = 0x02000000;

        private readonly ILogger logger = LogFactory.GetLogger(typeof (SimpleFileSystem));
        private readonly IWin32FileSystem win32FileSystem = Self.GetWin32FileSystem();

        public FileSystemId Id
        {
            get { return Constants.RealFileSystemId; }
        }

        /// <summary>
        /// Returns null rather than throwing when the file does not exist. A file that exists but
        /// fails to open still throws a Win32Exception from CreateFile.
        /// </summary>
        public IFileStream OpenFileRead(FileProperties properties)
        {
            if (!win32FileSystem.FileExists(properties.path))
                return null;
            var handle = CreateFile(properties.path, FileGenericRead, OpenExisting);
            return Self.CreateNonThrottledFileStream(properties.path, handle, FileAccess.Read);
        }

        public MetaData GetMetadata(FileProperties properties)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Always creates or truncates the file and opens it write-only; the overload taking flags
        /// does the same.
        /// </summary>
        public IFileStream CreateFile(FileProperties properties)
        {
            var handle = CreateFile(properties.path, FileGenericWrite, CreateAlways);
            return Self.CreateNonThrottledFileStream(properties.path, handle, FileAccess.Write);
        }

        public IFileStream CreateFile(FileProperties properties, FileStreamFlags flags)
        {
            return CreateFile(properties);
        }

        public void CreateDirectory(FileProperties properties)
        {
            throw new NotSupportedException();
        }

        public void CopyFile(FileProperties properties, string dstPath)
        {
            throw new NotSupportedException();
        }

        public void CopyMetaData(FileProperties srcProperties, string dstPath)
        {
            throw new NotSupportedException();
        }

        public void SetMetadata(FileProperties properties, MetaData metaData)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns null instead of throwing, unlike the other unsupported members.
        /// </summary>
        public IFileStream OpenExistingFile(FileProperties properties, FileAccess access)
        {
            return null; // i.e. "not supported"
        }

        /// <summary>
        /// Opens with no security attributes, read-only sharing, write-through and backup
        /// semantics. An invalid handle is logged and turned into a Win32Exception, whose
        /// parameterless constructor takes the last Win32 error code.
        /// </summary>
        private SafeFileHandle CreateFile(string path, uint access, uint disposition)
        {
            IntPtr securityAttributes = IntPtr.Zero;
            const uint flags = FileFlagWriteThrough | FileFlagBackupSemantics;
            var file = win32FileSystem.CreateFile(path, access, FileShareRead, securityAttributes, disposition,
                                                  flags);

            if (file.IsInvalid)
            {
                logger.WarnFormat("OpenFileRead failed to create existing file {0}.", path);
                throw new Win32Exception();
            }
            return file;
        }
    }
}
