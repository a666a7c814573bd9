/*
 * Creates and opens files in a staging directory that mirrors logical paths. Each call translates
 * the logical path through the staging translator and creates the parent directory with minimal
 * security attributes. It then hands the Win32 handle to a throttled or unthrottled stream,
 * according to the option given at construction. The prefetch manifest decides, per path, whether
 * a file is created or copied as encrypted. Before a file is opened or copied over, its data entry
 * in the agent's signature cache is cleared for this file system id. Metadata goes either to one
 * file or, for directories when dissemination is on, through the metadata disseminator.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Security.Principal;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Resources;
using Ralsalia.Common.Signatures;
using Ralsalia.Desktop.Common;
using static Ralsalia.Desktop.T;

namespace Ralsalia.Desktop.Service
{
    public class SkeletonFileCreator : ISkeletonFileCreator
    {
        private const FileAttributes InvalidFileAttributes = (FileAttributes) (-1);

        /// <summary>
        /// Win32 calls use the translated staging path, while the signature cache, the prefetch
        /// manifest and the disseminator receive the logical path.
        /// </summary>
        readonly IPathTranslator stagingPathTranslator; //the staging directory
        readonly IWin32FileSystem win32FileSystem = Self.GetWin32FileSystem();
        readonly IWin32Security win32Security = Self.GetWin32Security();
        /// <summary>
        /// The security attributes and DACL are fetched once in the constructor and reused for
        /// every file and directory created here and for the ACL set on copied files.
        /// </summary>
        private readonly IntPtr leastSecurityAttributes;
        private readonly IntPtr leastSecurityAcl;
        private readonly INativeFileOpener nativeFileOpener = Self.GetNativeFileOpener();

        private readonly ThrottlingOptions throttlingOptions;
        private readonly FileSystemId fileSystemId;
        private readonly IMetaDataDisseminator disseminator;
        private readonly bool shouldDisseminate;
        private readonly InPlaceMetaDataPredicate inPlacePredicate;
        private readonly IManifest prefetchManifest;
        private readonly SecurityIdentifier machineSid;

        private static readonly ILogger logger = LogFactory.GetLogger(typeof (SkeletonFileCreator));

        public SkeletonFileCreator(IPathTranslator stagingPathTranslator, ThrottlingOptions throttling,
                                   FileSystemId id, InPlaceMetaDataPredicate setMetaInPlacePredicate,
                                   bool shouldDisseminate, IManifest prefetchManifest, SecurityIdentifier machineSid)
        {
            this.stagingPathTranslator = stagingPathTranslator;
            this.shouldDisseminate = shouldDisseminate;
            leastSecurityAttributes = win32Security.GetLeastSecurityAttributes();
            leastSecurityAcl = win32Security.GetLeastDacl();
            throttlingOptions = throttling;
            fileSystemId = id;
            disseminator = Self.GetMetaDataDisseminator();
            inPlacePredicate = setMetaInPlacePredicate;
            this.prefetchManifest = prefetchManifest;
            this.machineSid = machineSid;
        }

        public FileSystemId Id
        {
            get { return fileSystemId; }
        }

        /// <summary>
        /// Creates or truncates the staging file with share mode 0, so no other handle may share
        /// it, and adds the encrypted attribute when the prefetch manifest marks the path.
        /// </summary>
        public IFileStream CreateFile(FileProperties properties)
        {
            var path = properties.path;

            if (IsEncryptedInPrefetch(path))
                return CreateEncryptedFile(path);

            return CreateFile(path, FileAccess.ReadWrite, 0, Win32Defs.CREATION_DISPOSITION.CREATE_ALWAYS, 0);
        }

        /// <summary>
        /// Any failure, Win32 or otherwise, is rewrapped as CantEncryptFileException carrying the
        /// path, with the original exception kept as the inner one.
        /// </summary>
        private IFileStream CreateEncryptedFile(string path)
        {
            try
            {
                return CreateFile(path, FileAccess.ReadWrite, 0, Win32Defs.CREATION_DISPOSITION.CREATE_ALWAYS,
                                  Win32Defs.FILE_ATTRIBUTE_ENCRYPTED);
            }
            catch (Exception exc)
            {
                throw new CantEncryptFileException(string.Format("Can't create file with SYSTEM encryption {0}", path), exc);
            }
        }

        public IFileStream CreateFile(FileProperties properties, FileStreamFlags flags)
        {
            return CreateFile(properties);
        }

        /// <summary>
        /// A missing file, a missing path or denied access yields null instead of an exception;
        /// other Win32 errors are rethrown unchanged. An access of Write alone fails earlier in
        /// TranslateToNativeAccess with NotSupportedException, which is not caught here.
        /// </summary>
        public IFileStream OpenExistingFile(FileProperties properties, FileAccess access)
        {
            try
            {
                return CreateFile(properties.path, access,
                                  Win32Defs.FILE_SHARE.FILE_SHARE_READ | Win32Defs.FILE_SHARE.FILE_SHARE_WRITE,
                                  Win32Defs.CREATION_DISPOSITION.OPEN_EXISTING, 0);
            }
            catch (Win32Exception exception)
            {
                if ((exception.NativeErrorCode == Ralsalia.Common.Win32Interop.Win32.ErrorFileNotFound) ||
                    (exception.NativeErrorCode == Ralsalia.Common.Win32Interop.Win32.ErrorPathNotFound) ||
                    (exception.NativeErrorCode == Ralsalia.Common.Win32Interop.Win32.ErrorAccessDenied))
                {
                    logger.TraceFormat(
                        "OpenExistingFileForReadWrite: file {0} not found ({1}), returning null to server agent as expected",
                        properties.path, exception.NativeErrorCode);
                    return null;
                }
                throw;
            }
        }

        /// <summary>
        /// Every create and open passes through here. The parent directory is created first. The
        /// cached data entry for the logical path is then dropped before the handle is opened, so
        /// the cache is cleared even if the open then throws.
        /// </summary>
        private IFileStream CreateFile(string path, FileAccess access, Win32Defs.FILE_SHARE shareMode,
                                       Win32Defs.CREATION_DISPOSITION disposition, uint fileAttributes)
        {
            logger.VerboseFormat(
                "CreateFile(path={0}, access={1}, shareMode={2}, disposition={3}, fileAttributes={4})",
                path, access, shareMode, disposition, fileAttributes);

            CreateDirForFile(path);
            string realPath = TranslatePath(path);
            GetFileInfoCache().ClearDataEntry(fileSystemId, path);
            return CreateFileStream(realPath, access, shareMode, disposition, fileAttributes);
        }

        public void CreateDirectory(FileProperties properties)
        {
            CreateDirectoryWithSecurity(TranslatePath(properties.path));
        }

        /// <summary>
        /// The steps run in a fixed order: parent directory, deletion of any existing destination
        /// (its attributes are kept), cache clear, content copy, optional encryption, restoring the
        /// old attributes, and finally the least-privilege DACL.
        /// </summary>
        public void CopyFile(FileProperties properties, string dstPath)
        {
            logger.TraceFormat("CopyFile {0} {1}", properties.path, dstPath);
            CreateDirForFile(dstPath);
            var srcPath = TranslatePath(properties.path);
            var realDstPath = TranslatePath(dstPath);
            var attributes = win32FileSystem.DeleteAfterClearingAttributesForWrite(realDstPath);
            GetFileInfoCache().ClearDataEntry(fileSystemId, dstPath);
            win32FileSystem.CopyFileContent(srcPath, realDstPath, true);
            // Encryption is applied after the content is written, and the manifest lookup uses the
            // logical destination path.
            if (IsEncryptedInPrefetch(dstPath))
            {
                win32FileSystem.EncryptFile(realDstPath);
            }
            // Reapplies the attributes the old destination had, unless the deletion step returned
            // the sentinel value.
            if (attributes != InvalidFileAttributes)
            {
                win32FileSystem.SetFileAttributes(realDstPath, attributes);
            }
            win32Security.SetFileAcl(realDstPath, leastSecurityAcl);
        }

        public void CopyMetaData(FileProperties srcProperties, string dstPath)
        {
            logger.TraceFormat("CopyMetaData {0} {1}", srcProperties.path, dstPath);
            // The source metadata is read from its staging location, while the destination stays a
            // logical path, as SetMetadata expects.
            var metaData = RealGetMetadata(TranslatePath(srcProperties.path));
            SetMetadata(new FileProperties {path = dstPath}, metaData);
        }

        /// <summary>
        /// A file always gets its metadata set directly, and so does a directory when dissemination
        /// is off. Only a directory with shouldDisseminate true goes through DisseminateMetadata,
        /// which receives the in-place predicate instead of the staging translator.
        /// </summary>
        public void SetMetadata(FileProperties properties, MetaData metaData)
        {
            if (!IsDirectory(properties.path) || !shouldDisseminate)
            {
                disseminator.SetFileMetadata(properties.path, metaData, fileSystemId, stagingPathTranslator,
                                             machineSid);
            }
            else
            {
                disseminator.DisseminateMetadata(properties.path, metaData, inPlacePredicate, machineSid);
            }
        }

        private bool IsDirectory(string path)
        {
            string translatedPath = TranslatePath(path);
            return (win32FileSystem.GetFileAttributes(translatedPath) & FileAttributes.Directory) != 0;
        }

        private IFileStream CreateFileStream(string realPath, FileAccess access, Win32Defs.FILE_SHARE shareMode, Win32Defs.CREATION_DISPOSITION disposition, uint fileAttributes)
        {
            var nativeAccess = TranslateToNativeAccess(access);
            return CreateFileStream(realPath, access, nativeAccess, shareMode, fileAttributes, disposition);
        }

        /// <summary>
        /// ReadWrite maps to generic read plus write and Read maps to generic read only. Anything
        /// else, such as Write alone, throws NotSupportedException before the file's attributes are
        /// touched or a handle is opened.
        /// </summary>
        private Win32Defs.FILE_ACCESS TranslateToNativeAccess(FileAccess flags)
        {
            if (flags == FileAccess.ReadWrite)
                return Win32Defs.FILE_ACCESS.FILE_GENERIC_READ | Win32Defs.FILE_ACCESS.FILE_GENERIC_WRITE;
            if (flags == FileAccess.Read)
                return Win32Defs.FILE_ACCESS.FILE_GENERIC_READ;
            throw new NotSupportedException(string.Format("Unsupported file access {0}", flags));
        }

        private IFileStream CreateFileStream(string realPath, FileAccess streamAccess, Win32Defs.FILE_ACCESS access, Win32Defs.FILE_SHARE shareMode, uint fileAttributes, Win32Defs.CREATION_DISPOSITION disposition)
        {
            // Write-blocking attributes are cleared on every open. With CREATE_ALWAYS the old file
            // is also deleted, so the new one is created with the least security attributes rather
            // than overwriting the old file.
            ClearAttributesForWriteAndDeleteIfCreatingNew(disposition, realPath);
            var handle = win32FileSystem.CreateFile(realPath, (uint) access, (uint) shareMode, leastSecurityAttributes,
                                                    (uint) disposition, fileAttributes);
            // Both stream kinds receive the managed access value, not the Win32 rights.
            return (throttlingOptions == ThrottlingOptions.Throttle) ?
                Self.CreateThrottledFileStream(realPath, handle, streamAccess) :
                Self.CreateNonThrottledFileStream(realPath, handle, streamAccess);
        }

        private void ClearAttributesForWriteAndDeleteIfCreatingNew(Win32Defs.CREATION_DISPOSITION disposition, string path)
        {
            win32FileSystem.ClearAttributesForWrite(path);
            if (disposition == Win32Defs.CREATION_DISPOSITION.CREATE_ALWAYS)
            {
                win32FileSystem.DeletePath(path);
            }
        }

        private void CreateDirForFile(string path)
        {
            // The parent is taken from the translated path, so the directory is created inside
            // staging.
            var dirPath = Ralsalia.Common.PathUtils.DirName(TranslatePath(path));
            CreateDirectoryWithSecurity(dirPath);
        }

        private void CreateDirectoryWithSecurity(string skeletonPath)
        {
            win32FileSystem.CreateDirectory(skeletonPath, leastSecurityAttributes);
        }

        public string TranslatePath(string path)
        {
            return stagingPathTranslator.TranslatePath(path);
        }

        public string ReverseTranslatePath(string path)
        {
            return stagingPathTranslator.ReverseTranslatePath(path);
        }

        private MetaData RealGetMetadata(string path)
        {
            return nativeFileOpener.GetMetadata(path, false);
        }

        private IFileInfoCache GetFileInfoCache()
        {
            return Self.GetAgent().GetSignatureCache();
        }

        /// <summary>
        /// Returns false when no prefetch manifest was supplied or when the logical path has no
        /// node in it; otherwise the node decides through ShouldEncryptFile.
        /// </summary>
        private bool IsEncryptedInPrefetch(string path)
        {
            if (prefetchManifest == null)
            {
                logger.DebugFormat("Prefetch manifest isn't initialized, skipping attributes for {0}.", path);
                return false;
            }
            var node = prefetchManifest.GetNode(path);
            if (node == null)
            {
                logger.DebugFormat("{0} not in prefetch manifest, skipping attributes.", path);
                return false;
            }
            return Self.ShouldEncryptFile(node);
        }
    }
}
