/*
 * Creates and opens writable files in the streaming area, the "StreamingArea" folder under each
 * volume's "Ralsalia Volume Information" folder. Every incoming path goes through the streaming
 * translator. Before a file is opened or copied to, its parent folder is created with the
 * least-security attributes, its signature cache entry is cleared under the streaming-area id, and
 * its attributes are cleared for writing. Opened handles are wrapped in a throttled or a plain
 * file stream according to the ThrottlingOptions given at construction. Metadata calls are
 * accepted and ignored.
 */
using System;
using System.ComponentModel;
using System.IO;
using Microsoft.Win32.SafeHandles;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public class StreamingFileCreator : IFileCreator
    {
        /// <summary>
        /// Win32 error codes for a missing file and a missing folder; OpenExistingFile turns these
        /// into a null result.
        /// </summary>
        private const int ErrorFileNotFound = 2;
        private const int ErrorPathNotFound = 3;

        private readonly ILogger logger = LogFactory.GetLogger(typeof(StreamingFileCreator));
        /// <summary>
        /// All real paths map to "&lt;volume&gt;:\Ralsalia Volume Information\StreamingArea\&lt;sub
        /// path&gt;".
        /// </summary>
        private IPathTranslator streamingPathTranslator = T.Self.CreateSkeletonPathTranslator("StreamingArea\\");
        private IWin32FileSystem win32FileSystem = T.Self.GetWin32FileSystem();
        private IWin32Security win32Security = T.Self.GetWin32Security();
        /// <summary>
        /// Fetched once in the constructor and reused for every folder and file this class creates.
        /// </summary>
        private IntPtr leastSecurityAttributes;
        private ThrottlingOptions throttling;
        private IManifest streamingManifest;

        public FileSystemId Id
        {
            get { return Constants.StreamingAreaFileSystemId; }
        }

        public StreamingFileCreator(ThrottlingOptions throttling, IManifest streamingManifest)
        {
            this.throttling = throttling;
            leastSecurityAttributes = win32Security.GetLeastSecurityAttributes();
            this.streamingManifest = streamingManifest;
        }

        /// <summary>
        /// Uses OPEN_EXISTING, so the file must already exist in the streaming area even though its
        /// folder is created first.
        /// </summary>
        public IFileStream CreateFile(FileProperties properties)
        {
            logger.TraceFormat("CreateFile {0}", properties.path);
            return CreateFile(properties.path,
                              FileAccess.ReadWrite,
                              Win32Defs.FILE_SHARE.ALL,
                              Win32Defs.CREATION_DISPOSITION.OPEN_EXISTING);
        }

        private IFileStream CreateFile(string path, FileAccess access,
                                       Win32Defs.FILE_SHARE shareMode,
                                       Win32Defs.CREATION_DISPOSITION disposition)
        {
            logger.VerboseFormat("CreateFile(path={0}, access={1}, shareMode={2}, disposition={3})", path, access,
                                 shareMode, disposition);
            // The folder is made before opening, and the cache entry is cleared by the
            // untranslated path together with the streaming-area id, so cached data for this path
            // is dropped before its content can change.
            CreateDirForFile(path);
            string realPath = TranslatePath(path);

            IFileInfoCache fileInfoCache = GetFileInfoCache();
            fileInfoCache.ClearDataEntry(Constants.StreamingAreaFileSystemId, path);
            return CreateFileStream(realPath, access, shareMode, disposition);
        }

        /// <summary>
        /// The flags are only logged; the call behaves exactly like CreateFile(properties).
        /// </summary>
        public IFileStream CreateFile(FileProperties properties, FileStreamFlags ignoredFlags)
        {
            logger.TraceFormat("CreateFile {0} {1}", properties.path, ignoredFlags);
            return CreateFile(properties);
        }

        public void CreateDirectory(FileProperties properties)
        {
            logger.DebugFormat("CreateDirectory should not be called in StreamingFileCreator {0}", properties.path);
            throw new NotImplementedException();
        }

        public void CopyFile(FileProperties properties, string dstPath)
        {
            logger.TraceFormat("CopyFile {0} {1}", properties.path, dstPath);
            // The destination's folder is created and its attributes cleared before copying. The
            // attributes returned by ClearAttributesForWrite are put back afterwards unless that
            // call returned (FileAttributes)(-1).
            CreateDirForFile(dstPath);
            string srcRealPath = TranslatePath(properties.path);
            string dstRealPath = TranslatePath(dstPath);
            FileAttributes originalFileAttributes = win32FileSystem.ClearAttributesForWrite(dstRealPath);

            IFileInfoCache fileInfoCache = GetFileInfoCache();
            fileInfoCache.ClearDataEntry(Constants.StreamingAreaFileSystemId, dstPath);
            win32FileSystem.CopyFileContent(srcRealPath, dstRealPath, false);

            if (originalFileAttributes != (FileAttributes)(-1))
            {
                win32FileSystem.SetFileAttributes(dstRealPath, originalFileAttributes);
            }
        }

        public void CopyMetaData(FileProperties srcProperties, string dstPath)
        {
            logger.TraceFormat("CopyMetaData called in StreamingFileCreator {0} {1}", srcProperties.path, dstPath);
            // By design.
        }

        public void SetMetadata(FileProperties properties, MetaData metaData)
        {
            logger.TraceFormat("SetMetaData called in StreamingFileCreator {0}", properties.path);
            // By design.
        }

        public IFileStream OpenExistingFile(FileProperties properties, FileAccess access)
        {
            logger.TraceFormat("OpenExistingFile {0} {1}", properties.path, access);

            try
            {
                return CreateFile(properties.path, access,
                                  Win32Defs.FILE_SHARE.ALL,
                                  Win32Defs.CREATION_DISPOSITION.OPEN_EXISTING);
            }
            catch (Win32Exception win32ExceptionException)
            {
                // Only a missing file or a missing folder yields null; any other Win32 error is
                // rethrown with its original stack.
                if (win32ExceptionException.NativeErrorCode == ErrorFileNotFound ||
                    win32ExceptionException.NativeErrorCode == ErrorPathNotFound)
                {
                    logger.TraceFormat(
                        "OpenExistingFileForReadWrite: file {0} not found ({1}), returning null to server agent as expected",
                        properties.path, win32ExceptionException.NativeErrorCode);
                    return null;
                }
                throw;
            }
        }

        private void CreateDirForFile(string path)
        {
            // Translation comes first so the folder is created inside the streaming area. For
            // example, "C:\a\b.txt" needs the folder that holds "C:\Ralsalia Volume
            // Information\StreamingArea\a\b.txt".
            string skeletonPath = PathUtils.DirName(TranslatePath(path));
            CreateDirectoryWithSecurity(skeletonPath);
        }

        private void CreateDirectoryWithSecurity(string skeletonPath)
        {
            win32FileSystem.CreateDirectory(skeletonPath, leastSecurityAttributes);
        }

        public string TranslatePath(string path)
        {
            return streamingPathTranslator.TranslatePath(path);
        }

        private IFileStream CreateFileStream(string realPath, FileAccess access,
                                             Win32Defs.FILE_SHARE shareMode,
                                             Win32Defs.CREATION_DISPOSITION disposition)
        {
            Win32Defs.FILE_ACCESS nativeAccess = TranslateToNativeAccess(access);
            return CreateFileStream(realPath, access, nativeAccess, shareMode, disposition);
        }

        /// <summary>
        /// ReadWrite maps to generic read plus generic write, and Read maps to generic read alone.
        /// </summary>
        private Win32Defs.FILE_ACCESS TranslateToNativeAccess(FileAccess access)
        {
            if (access == FileAccess.ReadWrite)
            {
                return Win32Defs.FILE_ACCESS.FILE_GENERIC_WRITE | Win32Defs.FILE_ACCESS.FILE_GENERIC_READ;
            }
            else if (access == FileAccess.Read)
            {
                return Win32Defs.FILE_ACCESS.FILE_GENERIC_READ;
            }

            throw new NotImplementedException();
        }

        /// <summary>
        /// Takes both the managed FileAccess for the stream wrapper and the native access mask for
        /// the handle, because each is used at a different layer.
        /// </summary>
        private IFileStream CreateFileStream(string realPath, FileAccess streamAccess, Win32Defs.FILE_ACCESS access,
                                             Win32Defs.FILE_SHARE shareMode,
                                             Win32Defs.CREATION_DISPOSITION disposition)
        {
            // Attributes are cleared for writing on every open, including opens with read-only
            // access.
            win32FileSystem.ClearAttributesForWrite(realPath);
            uint flagsAndAttributes = 0;
            SafeFileHandle fileHandle = win32FileSystem.CreateFile(realPath,
                                                                   (uint)access,
                                                                   (uint)shareMode,
                                                                   leastSecurityAttributes,
                                                                   (uint)disposition,
                                                                   flagsAndAttributes);

            // ThrottlingOptions.Throttle selects CreateThrottledFileStream, and every other option
            // selects the non-throttled stream.
            if (throttling == ThrottlingOptions.Throttle)
            {
                return T.Self.CreateThrottledFileStream(realPath, fileHandle, streamAccess);
            }
            return T.Self.CreateNonThrottledFileStream(realPath, fileHandle, streamAccess);
        }

        /// <summary>
        /// The agent's signature cache serves as the file info cache whose entries are cleared
        /// before writes.
        /// </summary>
        private IFileInfoCache GetFileInfoCache()
        {
            return T.Self.GetAgent().GetSignatureCache();
        }
    }
}
