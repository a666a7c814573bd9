/*
 * Wraps Win32 file-system calls behind IWin32FileSystem: attributes, compression, encryption,
 * short names, links, copying, moving, deleting, directory creation and file times. Failed calls
 * become FileWin32Exception, Win32Exception or NtException, while the Safe-prefixed members only
 * log the failure and carry on. Raw calls go through the IWin32Api held in win32 and through the
 * UtilityWrapper helpers. Many multi-step operations call back through T.Self.GetWin32FileSystem()
 * instead of this, so each step reaches whatever IWin32FileSystem that returns. Most handles come
 * from the public CreateFile, which adds the reparse-point and backup-semantics flags and throws
 * on failure. Order matters in several places: attributes and times are applied after compression
 * or content, and the System attribute is removed before encryption and put back afterwards.
 */
namespace Ralsalia.Desktop.Common
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text;
    using Microsoft.Win32.SafeHandles;
    using Ralsalia.Common;
    using Ralsalia.Common.Exceptions;
    using Ralsalia.Common.FileSystem;
    using Ralsalia.Common.Logger;
    using Ralsalia.Common.Win32Interop;

    /// <summary>
    /// Holds no per-call state; the only instance field is the IWin32Api captured at construction,
    /// so separate calls share nothing but that API object and the static logger.
    /// </summary>
    public class Win32FileSystem : IWin32FileSystem
    {
        /// <summary>
        /// Number of CreateDirectory attempts for the last path component before
        /// CreateLeafDirectoryWithRetries gives up and throws.
        /// </summary>
        private const uint MAX_CREATE_DIR_RETRIES = 10;
        /// <summary>
        /// Pause between directory-creation attempts, so ten failed attempts take about ten seconds
        /// before the exception.
        /// </summary>
        private const int ONE_SECOND_IN_MILLISECONDS = 1000;

        // FILE_WRITE_ATTRIBUTES
        private const uint EncryptedFileAccess = 256;
        // FILE_GENERIC_READ | FILE_GENERIC_WRITE
        private const uint NotEncryptedFileAccess = 1180063;

        /// <summary>
        /// GetFileAttributes reports failure as 0xFFFFFFFF, which this cast turns into -1; because
        /// every bit is set, callers must compare against it before testing single flags such as
        /// Directory.
        /// </summary>
        private const FileAttributes INVALID_FILE_ATTRIBUTES = (FileAttributes)(-1);

        /// <summary>
        /// Sets attributes in two steps: the API call with flags it cannot set removed, then
        /// compression taken from the caller's Compressed bit. For example Compressed alone (0x800)
        /// scrubs to 0, is sent as Normal, and then compression is switched on.
        /// </summary>
        public void SetFileAttributes(string path, FileAttributes attributes)
        {
            FileAttributes scrubbed = ScrubAttributes(attributes);
            logger.TraceFormat("SetFileAttributes(path={0}, attributes={1}) : scrubbed={2}", path, attributes, scrubbed);
            // Only this first step throws; a compression failure in the second step is logged at
            // debug level and ignored.
            if (!win32.SetFileAttributes(path, scrubbed))
            {
                throw new FileWin32Exception(path);
            }

            bool shouldBeCompressed = (attributes & FileAttributes.Compressed) != 0;
            // Routed through T.Self.GetWin32FileSystem() rather than this, so the compression step
            // reaches whichever implementation that returns.
            T.Self.GetWin32FileSystem().SafeSetCompression(path, shouldBeCompressed);
        }

        public void SetFileAttributesByHandle(IntPtr handle, FileAttributes attributes, System.Runtime.InteropServices.ComTypes.FILETIME createTime, System.Runtime.InteropServices.ComTypes.FILETIME lastWriteTime)
        {
            UtilityWrapper.SetFileAttributesByHandle(handle, attributes, createTime, lastWriteTime);
        }

        /// <summary>
        /// Opens the path once and applies compression, then attributes and both times through that
        /// one handle. Opening throws if the path cannot be opened, but the two later steps only
        /// log warnings on failure.
        /// </summary>
        public void SetFileInformation(string path, FileAttributes attributes, System.Runtime.InteropServices.ComTypes.FILETIME createTime, System.Runtime.InteropServices.ComTypes.FILETIME lastWriteTime)
        {
            /**
             * We need to create a file handle before calling SetFileAttributesByHandle, which will set the entire
             * attributes bit map on the underlying file.
             */
            uint desiredAccess = IsEncrypted(attributes) ? EncryptedFileAccess : NotEncryptedFileAccess;
            // OpenExisting with Read and Write sharing and no Delete sharing; the public
            // CreateFile adds backup semantics, so directories can be opened here as well as
            // files.
            using (SafeFileHandle handle = CreateFileForSetFileInfo(path, desiredAccess))
            {
                //You can't mix encryption and compression
                if (!IsEncrypted(attributes))
                {
                    SafeSetCompressionByHandle(handle.DangerousGetHandle(), attributes, path);
                }

                //System file attribute gives easy-way to create files under folders like "windows",
                //The problem is that once set, you can't create files under this dir anymore, so we first set it
                //on the handle, at the end.
                FileAttributes scrubbed = ScrubAttributes(attributes);
                SafeSetFileAttributesByHandle(handle.DangerousGetHandle(), scrubbed, createTime, lastWriteTime, path);
            }
        }

        /// <summary>
        /// Opens an existing file or directory with the given access and backup semantics; the call
        /// goes through T.Self.GetWin32FileSystem(), so any substituted CreateFile is the one used.
        /// </summary>
        private SafeFileHandle CreateFileForSetFileInfo(string path, uint desiredAccess)
        {
            IntPtr attributes = IntPtr.Zero;
            return T.Self.GetWin32FileSystem().CreateFile(path, desiredAccess, (uint)Win32.FileShare.Read | (uint)Win32.FileShare.Write, attributes, (uint)Win32.CreationDisposition.OpenExisting, (uint)Win32.FileAttributes.BackupSemantics);
        }

        /// <summary>
        /// Logs the path, attributes and both FILETIME halves on failure instead of rethrowing, so
        /// SetFileInformation completes even when the attribute or time step fails.
        /// </summary>
        private void SafeSetFileAttributesByHandle(IntPtr handle, FileAttributes attributes, System.Runtime.InteropServices.ComTypes.FILETIME createTime, System.Runtime.InteropServices.ComTypes.FILETIME lastWriteTime, string path)
        {
            try
            {
                T.Self.GetWin32FileSystem().SetFileAttributesByHandle(handle, attributes, createTime, lastWriteTime);
            }
            catch (Exception ex)
            {
                logger.WarnFormat("SafeSetFileAttributesByHandle: failed, path {0} attributes {1} createTime ({2},{3}) modifyTime ({4},{5}) message {6}", 
                                  path, attributes, createTime.dwLowDateTime, createTime.dwHighDateTime, lastWriteTime.dwLowDateTime, lastWriteTime.dwHighDateTime, ex.Message);
            }
        }

        /// <summary>
        /// True when the Encrypted bit (0x4000) is set; SetFileInformation uses it to choose the
        /// access mask and to skip compression.
        /// </summary>
        private bool IsEncrypted(FileAttributes attributes)
        {
            return (attributes & FileAttributes.Encrypted) != 0;
        }

        /// <summary>
        /// Turns the Compressed bit into a yes or no and applies it through the handle, so an
        /// uncompressed attribute set actively decompresses the file.
        /// </summary>
        private void SafeSetCompressionByHandle(IntPtr handle, FileAttributes attributes, string path)
        {
            bool toCompress = (attributes & FileAttributes.Compressed) != 0;
            try
            {
                T.Self.GetWin32FileSystem().SetCompressionByHandle(handle, toCompress);
            }
            catch (Exception ex)
            {
                logger.WarnFormat("SafeSetCompressionByHandle: failed, path {0} toCompress {1} message {2}", path, toCompress, ex.Message);
                //Don't rethrow exception - this is acceptable because it's just encoding / compression.
            }
        }

        /// <summary>
        /// Logs and passes straight to UtilityWrapper with no error handling of its own;
        /// SafeSetCompressionByHandle supplies the catch.
        /// </summary>
        public void SetCompressionByHandle(IntPtr handle, bool toCompress)
        {
            logger.VerboseFormat("SetCompressionByHandle {0} {1}", handle, toCompress);
            UtilityWrapper.SetCompressionByHandle(handle, toCompress);
        }

        /// <summary>
        /// Catches every exception from the compression call and logs it at debug level, so
        /// SetFileAttributes and CreateDirectoryAndSetCompression never fail because of
        /// compression.
        /// </summary>
        public void SafeSetCompression(string path, bool toCompress)
        {
            try
            {
                logger.TraceFormat("SetCompression {0} {1}", path, toCompress);
                UtilityWrapper.SetCompression(path, toCompress);
            }
            catch (Exception ex)
            {
                logger.DebugFormat("Can't set compression '{0}' on {1}: {2}", toCompress, path, ex.Message);
            }
        }

        /// <summary>
        /// Returns the attributes the path had before clearing, or the invalid value when it does
        /// not exist. Directories are neither cleared of anything beyond ReadOnly, Hidden and
        /// System nor deleted.
        /// </summary>
        public FileAttributes DeleteAfterClearingAttributesForWrite(string path)
        {
            IWin32FileSystem fileSystem = T.Self.GetWin32FileSystem();

            FileAttributes attributes = fileSystem.ClearAttributesForWrite(path);

            // The existence test has to come first: the invalid value has every bit set, including
            // Directory, so without it a missing path would be taken for a directory.
            if (!FileDoesntExist(attributes) && (attributes & FileAttributes.Directory) == 0)
            {
                fileSystem.DeleteFile(path);
            }

            return attributes;
        }

        /// <summary>
        /// Removes ReadOnly, Hidden and System only when at least one is set, and returns the
        /// original attributes rather than the new ones so a caller can restore them later.
        /// </summary>
        public FileAttributes ClearAttributesForWrite(string path)
        {
            FileAttributes attributes = GetFileAttributes(path);
            if (FileDoesntExist(attributes)|| FileClearForWrite(attributes))
            {
                return attributes;
            }

            // Keeps every other bit; for example ReadOnly|Archive (0x21) becomes Archive (0x20),
            // which SetFileAttributes then scrubs and applies.
            FileAttributes scrubbed = attributes & ~(FileAttributes.ReadOnly) & ~(FileAttributes.Hidden) & ~(FileAttributes.System);
            SetFileAttributes(path, scrubbed);
            return attributes;
        }

        /// <summary>
        /// Opens with ReadAttributes only; because the public CreateFile adds
        /// FILE_FLAG_OPEN_REPARSE_POINT, a symbolic link reports its own size rather than its
        /// target's.
        /// </summary>
        public long GetFileSize(string path)
        {
            using (SafeHandle handle = CreateFile(path, (uint)Win32.FileAccess.ReadAttributes))
            {
                if (handle.IsInvalid)
                {
                    throw new FileWin32Exception(path);
                }

                long size;
                if (!win32.GetFileSizeEx(handle.DangerousGetHandle(), out size))
                {
                    throw new FileWin32Exception(path);
                }

                return size;
            }
        }

        /// <summary>
        /// Queries FileAltNameInformation, whose buffer starts with a 32-bit byte length followed
        /// by the UTF-16 name. Returns null when the file has no short name, and throws NtException
        /// for any other non-success status.
        /// </summary>
        public string GetShortNameByHandle(IntPtr handle)
        {
            const int MAX_SHORT_NAME_SIZE = 260;
            byte[] fileNameBuffer = new byte[MAX_SHORT_NAME_SIZE];
            Win32Defs.IO_STATUS_BLOCK ioStatusBlock = new Win32Defs.IO_STATUS_BLOCK();
            uint status = win32.NtQueryInformationFile(
                handle,
                ref ioStatusBlock,
                fileNameBuffer,
                (uint)fileNameBuffer.Length,
                Win32Defs.FILE_INFORMATION_CLASS.FileAltNameInformation);

            if (status == Win32.STATUS_OBJECT_NAME_NOT_FOUND)
                return null;

            if (status != Win32.STATUS_SUCCESS)
                throw new NtException(status);

            // The length is in bytes, not characters: an eight-character name such as PROGRA~1
            // gives 16, so bytes 4 to 19 are decoded.
            uint fileNameLength = BitConverter.ToUInt32(fileNameBuffer, 0);
            // The size of a uint, 4, which is where the name starts after the length field.
            int fileNameOffset = BitConverter.GetBytes(fileNameLength).Length;
            string fileName = System.Text.Encoding.Unicode.GetString(
                fileNameBuffer,
                fileNameOffset,
                (int)fileNameLength);
            return fileName;
        }

        /// <summary>
        /// Opens with ReadAttributes and backup semantics, so it works for directories as well as
        /// files, and passes the raw handle while the using block keeps it open.
        /// </summary>
        public string GetShortName(string path)
        {
            const uint creationDisposition = 3;// win32api.OPEN_EXISTING

            using (SafeHandle handle = CreateFile(path, (uint)Win32.FileAccess.ReadAttributes, ((uint)(Win32.FileShare.Read | Win32.FileShare.Write)), IntPtr.Zero, creationDisposition, (uint)Win32.FileAttributes.BackupSemantics))
            {
                return GetShortNameByHandle(handle.DangerousGetHandle());
            }
        }

        /// <summary>
        /// Opens exclusively (share mode 0) with the access in the comment below, so the call fails
        /// while anything else has the file open. The exception carries both the file name and the
        /// requested short name.
        /// </summary>
        public void SetShortName(string fileName, string shortName)
        {
            // FILE_WRITE_ATTRIBUTES | DELETE
            using (SafeHandle handle = T.Self.GetWin32FileSystem().CreateFile(fileName, 65792, 0, IntPtr.Zero, (uint)Win32.CreationDisposition.OpenExisting, (uint)Win32.FileAttributes.BackupSemantics))
            {
                if (handle.IsInvalid)
                {
                    throw new FileWin32Exception(fileName, shortName);
                }

                T.Self.GetWin32FileSystem().SetShortNameByHandle(handle.DangerousGetHandle(), shortName);
            }
        }

        /// <summary>
        /// Thin pass-through to UtilityWrapper; SetShortName supplies the handle and the error
        /// check on opening.
        /// </summary>
        public void SetShortNameByHandle(IntPtr handle, string shortName)
        {
            UtilityWrapper.SetShortNameByHandle(handle, shortName);
        }

        /// <summary>
        /// True when none of ReadOnly, System or Hidden is set, which is the state
        /// ClearAttributesForWrite brings a file to.
        /// </summary>
        private bool FileClearForWrite(FileAttributes attributes)
        {
            return ((attributes & (FileAttributes.ReadOnly | FileAttributes.System | FileAttributes.Hidden)) == 0);
        }

        private bool FileDoesntExist(FileAttributes attributes)
        {
            return attributes == INVALID_FILE_ATTRIBUTES;
        }

        /// <summary>
        /// Opens an existing path sharing Read, Write and Delete, so other openers are not blocked,
        /// including one that wants to delete or rename.
        /// </summary>
        private SafeFileHandle CreateFile(string path, uint fileAccess)
        {
            return CreateFile(path, fileAccess, (uint)(Win32.FileShare.Read | Win32.FileShare.Write | Win32.FileShare.Delete));
        }

        /// <summary>
        /// Defaults to OpenExisting with no extra flags; the public six-argument CreateFile still
        /// adds reparse-point and backup semantics and throws on failure.
        /// </summary>
        private SafeFileHandle CreateFile(string path, uint fileAccess, uint sharing)
        {
            IntPtr attributes = IntPtr.Zero;
            return CreateFile(path, fileAccess, sharing, attributes, (uint)Win32.CreationDisposition.OpenExisting, 0);
        }

        /// <summary>
        /// Creates the directory and every missing parent with default security.
        /// </summary>
        public void CreateDirectory(string path)
        {
            IntPtr sa = IntPtr.Zero;
            CreateDirectory(path, sa);
        }

        /// <summary>
        /// Recursive: each call normalizes the path to end with a backslash and stops at a drive
        /// root or an existing directory, otherwise it creates the parents first and then this
        /// component. An empty path becomes a lone backslash, which counts as the top, so nothing
        /// is created.
        /// </summary>
        public void CreateDirectory(string path, IntPtr securityAttributes)
        {
            path = AddTrailingSlashIfNeeded(path);
            if (TopOfThePath(path) || DirectoryExists(path))
            {
                return;
            }

            CreateParentDirectories(path, securityAttributes);
            CreateLeafDirectoryWithRetries(path, securityAttributes);
        }

        /// <summary>
        /// Calls the raw API instead of the throwing CreateFile, so a failed open does not throw.
        /// Only ERROR_UNRECOGNIZED_VOLUME gives true; any other failure, and any successful open,
        /// gives false.
        /// </summary>
        public bool IsDriveUnrecognized(string path)
        {
            IntPtr template = IntPtr.Zero;
            IntPtr securityAttributes = IntPtr.Zero;

            using (SafeFileHandle handle = win32.CreateFile(path, 
                                                            1179785, /* FILE_GENERIC_READ */
                                                            (uint)(Win32.FileShare.Read | Win32.FileShare.Write | Win32.FileShare.Delete), 
                                                            securityAttributes, 
                                                            (uint)Win32.CreationDisposition.OpenExisting, 
                                                            0x02200000, /* FILE_FLAG_BACKUP_SEMANTICS | FILE_FLAG_OPEN_REPARSE_POINT */
                                                            template))
            {
                // The last error is read only when the handle is invalid, before anything else can
                // overwrite it.
                if (handle.IsInvalid && IsUnrecognizedDriveLastError()) 
                {
                    logger.WarnFormat("IsDriveUnrecognized detected unrecognized volume {0}", path);
                    return true;
                }
            }

            return false;
        }

        private static bool IsUnrecognizedDriveLastError()
        {
            return T.Self.GetLastWin32Error() == (uint)Win32.Errors.ERROR_UNRECOGNIZED_VOLUME;
        }

        /// <summary>
        /// Tries up to MAX_CREATE_DIR_RETRIES times and sleeps one second after each failure,
        /// including the last. The logged attempt number starts at 0, so the final log line reads
        /// attempt 9 out of 10.
        /// </summary>
        private void CreateLeafDirectoryWithRetries(string path, IntPtr securityAttributes)
        {
            for(uint i = 0; i < MAX_CREATE_DIR_RETRIES; i++)
            {
                if(CreateLeafDirectory(path, securityAttributes))
                {
                    return;
                }

                logger.InfoFormat("CreateDirectoryIfNeeded: Attempt number {0} out of {1} to create directory {2} failed.", i, MAX_CREATE_DIR_RETRIES, path);

                T.Self.Sleep(ONE_SECOND_IN_MILLISECONDS);
            }

            throw new FileWin32Exception(path);
        }

        /// <summary>
        /// A failed CreateDirectory still counts as success when the directory exists afterwards,
        /// which covers another thread or process creating it between the existence check and this
        /// call.
        /// </summary>
        private bool CreateLeafDirectory(string path, IntPtr securityAttributes)
        {
            if (win32.CreateDirectory(path, securityAttributes))
            {
                return true;
            }

            int error = T.Self.GetLastWin32Error();

            logger.DebugFormat("CreateLeafDirectory: CreateDirectory {0} failed {1}.", path, error);

            if (DirectoryExists(path))
            {
                logger.TraceFormat("CreateLeafDirectory: Directory {0} created underfoot.", path);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Trims trailing backslashes first so DirName sees the directory itself rather than an
        /// empty last component, then recurses through CreateDirectory.
        /// </summary>
        private void CreateParentDirectories(string path, IntPtr securityAttributes)
        {
            string dirName = PathUtils.DirName(path.TrimEnd(new[] { '\\'}));
            CreateDirectory(dirName, securityAttributes);
        }

        /// <summary>
        /// Ensures a trailing backslash, so "C:\a" and "C:\a\" are treated the same by TopOfThePath
        /// and DirectoryExists.
        /// </summary>
        private string AddTrailingSlashIfNeeded(string path)
        {
            if (NoTrailingSlash(path))
            {
                path += "\\";
            }
            return path;
        }

        /// <summary>
        /// Called after AddTrailingSlashIfNeeded: true when the first backslash is also the last
        /// character, as in "C:\" (index 2, length 3), and false for "C:\a\", whose first backslash
        /// is at 2 while the length is 5.
        /// </summary>
        private bool TopOfThePath(string path)
        {
            if (path.IndexOf('\\') == path.Length - 1)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Throws on an empty string, which is why NoTrailingSlash checks the length before calling
        /// it.
        /// </summary>
        private static char LastChar(string path)
        {
            return path[path.Length - 1];
        }

        /// <summary>
        /// Flag 1 asks CreateSymbolicLink for a directory link; on failure the exception carries
        /// both link and target.
        /// </summary>
        public void CreateSymbolicLinkDir(string link, string target)
        {
            logger.TraceFormat("CreateSymbolicLinkDir: {0} -> {1}", link, target);

            if (!win32.CreateSymbolicLink(link, target, 1))
            {
                throw new FileWin32Exception(link, target);
            }
        }

        /// <summary>
        /// Flag 0 asks for a file link; otherwise the same as CreateSymbolicLinkDir.
        /// </summary>
        public void CreateSymbolicLinkFile(string link, string target)
        {
            logger.TraceFormat("CreateSymbolicLinkFile: {0} -> {1}", link, target);

            if (!win32.CreateSymbolicLink(link, target, 0))
            {
                throw new FileWin32Exception(link, target);
            }
        }

        /// <summary>
        /// The junction needs an existing directory to attach to, so the link directory and any
        /// missing parents are created first.
        /// </summary>
        public void CreateJunctionDir(string link, string target)
        {
            CreateDirectory(link);

            UtilityWrapper.CreateJunction(link, target);
        }

        public void CopyFileContent(string source, string target, bool createTarget)
        {
            UtilityWrapper.CopyContent(source, target, createTarget);
        }

        /// <summary>
        /// Replaces target with a copy of source, including security and attributes. The target is
        /// deleted first, after clearing ReadOnly, Hidden and System so the delete succeeds.
        /// Attributes come last so a read-only source does not block the content or security steps.
        /// </summary>
        public void CloneFileWithMeta(string source, string target)
        {
            IWin32FileSystem fileSystem = T.Self.GetWin32FileSystem();
            fileSystem.DeleteAfterClearingAttributesForWrite(target);
            fileSystem.CopyFileContent(source, target, true);

            // The security copy is specialized with the machine SID from T.Self.GetMachineSid().
            T.Self.GetWin32Security().CopyAndSpecializeFileSecurity(source, target, T.Self.GetMachineSid());

            FileAttributes sourceAttributes = fileSystem.GetFileAttributes(source);
            // Goes through SetFileAttributes, so the source's Compressed bit is applied to the
            // target by the compression step.
            fileSystem.SetFileAttributes(target, sourceAttributes);
        }

        public void DeletePath(string path)
        {
            UtilityWrapper.DeletePath(path);
        }

        /// <summary>
        /// Returns false and logs the whole exception instead of throwing; a missing file still
        /// returns true, because DeleteFile treats that as success.
        /// </summary>
        public bool SafeDeleteFile(string path)
        {
            try 
            {
                DeleteFile(path);
                return true;
            }
            catch(Exception ex)
            {
                logger.WarnFormat("Fail to delete file {0}, error {1}", path, ex);
                return false;
            }
        }

        /// <summary>
        /// Succeeds when the file is gone afterwards: ErrorFileNotFound is accepted, while any
        /// other error, including a missing parent path, throws.
        /// </summary>
        public void DeleteFile(string path)
        {
            if (win32.DeleteFile(path))
            {
                return;
            }

            if (T.Self.GetLastWin32Error() == (uint)Win32.ErrorFileNotFound)
            {
                return;
            }

            throw new FileWin32Exception(path);
        }

        /// <summary>
        /// Treats a missing directory and a non-empty directory as success, so only other errors
        /// such as access denied throw.
        /// </summary>
        public void RemoveDirectorySilent(string path)
        {
            if (win32.RemoveDirectory(path))
            {
                return;
            }

            if (T.Self.GetLastWin32Error() == (uint)Win32.ErrorFileNotFound)
            {
                return;
            }

            if (T.Self.GetLastWin32Error() == (uint)Win32.Errors.ERROR_DIR_NOT_EMPTY)
            {
                return;
            }

            throw new FileWin32Exception(path);
        }

        /// <summary>
        /// Always replaces an existing target and throws FileWin32Exception with both paths on
        /// failure.
        /// </summary>
        public void MoveFile(string source, string target)
        {
            MoveFileEx(source, target, Win32.MoveFileFlags.ReplaceExisting);
        }

        /// <summary>
        /// Uses the same replace flag as MoveFile but ignores the API's return value, so a failed
        /// move goes unnoticed by the caller.
        /// </summary>
        public void MoveFileSafe(string source, string target)
        {
            win32.MoveFileEx(source, target, Win32.MoveFileFlags.ReplaceExisting);
        }

        public void MoveFileByHandle(IntPtr handle, string target)
        {
            UtilityWrapper.MovePathByHandle(handle, target, true);
        }

        /// <summary>
        /// Adds a trailing backslash before the query, and checks for the invalid value first
        /// because it has the Directory bit set.
        /// </summary>
        public bool DirectoryExists(string path)
        {
            path = AddTrailingSlashIfNeeded(path);
            FileAttributes attributes = (FileAttributes)win32.GetFileAttributes(path);

            if (attributes == INVALID_FILE_ATTRIBUTES)
            {
                return false;
            }

            return IsDirectory(attributes);
        }

        /// <summary>
        /// An empty string counts as lacking a trailing slash, so AddTrailingSlashIfNeeded turns it
        /// into a single backslash.
        /// </summary>
        private bool NoTrailingSlash(string path)
        {
            if(path.Length == 0)
            {
                return true;
            }

            return !(LastChar(path) == '\\');
        }

        /// <summary>
        /// False for missing paths and for directories; any other existing entry, including a file
        /// symbolic link, counts as a file.
        /// </summary>
        public bool FileExists(string path)
        {
            FileAttributes attributes = (FileAttributes)win32.GetFileAttributes(path);

            if (attributes == INVALID_FILE_ATTRIBUTES)
            {
                return false;
            }

            return !IsDirectory(attributes);
        }

        /// <summary>
        /// True for any existing entry, file or directory.
        /// </summary>
        public bool Exists(string path)
        {
            FileAttributes attributes = (FileAttributes)win32.GetFileAttributes(path);
            return attributes != INVALID_FILE_ATTRIBUTES;
        }

        public byte[] GetReparseBuffer(string path)
        {
            return UtilityWrapper.GetReparseBuffer(path);
        }

        public void SetReparseBuffer(string path, byte[] reparseBuffer)
        {
            UtilityWrapper.SetReparseBuffer(path, reparseBuffer);
        }

        /// <summary>
        /// Requires the Directory bit (0x10); callers must rule out the invalid value before
        /// relying on this.
        /// </summary>
        private static bool IsDirectory(FileAttributes attributes)
        {
            return (attributes & FileAttributes.Directory) == FileAttributes.Directory;
        }

        /// <summary>
        /// With failIfExists set, an existing target makes the copy fail and throw; otherwise it is
        /// overwritten.
        /// </summary>
        public void CopyFile(string source, string target, bool failIfExists)
        {
            if (!win32.CopyFile(source, target, failIfExists))
            {
                throw new FileWin32Exception(source, target);
            }
        }

        /// <summary>
        /// Copies to a side file first, so target only ever changes through the final replacing
        /// move; for "a.dat" the intermediate file is "a.dat.tmp", and an existing one is
        /// overwritten.
        /// </summary>
        public void AtomicCopyFile(string source, string target)
        {
            string tempTarget = target + ".tmp";
            if (!win32.CopyFile(source, tempTarget, false))
            {
                throw new FileWin32Exception(source, tempTarget);
            }

            if (!win32.MoveFileEx(tempTarget, target, Win32.MoveFileFlags.ReplaceExisting))
            {
                throw new FileWin32Exception(tempTarget, target);
            }
        }

        /// <summary>
        /// Refuses any non-null security attributes, then adds reparse-point and backup semantics
        /// like CreateFile. Unlike CreateFile it returns whatever UtilityWrapper gives back without
        /// checking IsInvalid.
        /// </summary>
        public SafeFileHandle CreateFileAsUser(
            string lpFileName,
            uint dwDesiredAccess,
            uint dwShareMode,
            IntPtr lpSecurityAttributes,
            uint dwCreationDisposition,
            uint dwFlagsAndAttributes)
        {
            if (lpSecurityAttributes != IntPtr.Zero)
            {
                throw new NotImplementedException("CreateFileAsUser doesn't support securityAttributes != 0");
            }

            IntPtr hTemplateFile = IntPtr.Zero;

            const uint FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000;
            const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;

            uint dwFlags = dwFlagsAndAttributes | FILE_FLAG_OPEN_REPARSE_POINT | FILE_FLAG_BACKUP_SEMANTICS;

            return UtilityWrapper.CreateFileAsUser(
                lpFileName,
                dwDesiredAccess,
                dwShareMode,
                lpSecurityAttributes,
                dwCreationDisposition,
                dwFlags,
                hTemplateFile);
        }

        /// <summary>
        /// Adds FILE_FLAG_OPEN_REPARSE_POINT and FILE_FLAG_BACKUP_SEMANTICS to every request, so
        /// directories can be opened and links are opened as themselves. Throws when the handle is
        /// invalid, so callers always get a usable handle that they own and must dispose.
        /// </summary>
        public SafeFileHandle CreateFile(
            string lpFileName,
            uint dwDesiredAccess,
            uint dwShareMode,
            IntPtr lpSecurityAttributes,
            uint dwCreationDisposition,
            uint dwFlagsAndAttributes)
        {
            IntPtr template = IntPtr.Zero;

            const uint FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000;
            const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;

            /* Make FILE_FLAG_OPEN_REPARSE_POINT used to open the reparse point itself and not its target. */
            uint dwFlags = dwFlagsAndAttributes | FILE_FLAG_OPEN_REPARSE_POINT | FILE_FLAG_BACKUP_SEMANTICS;

            SafeFileHandle handle = win32.CreateFile(
                lpFileName,
            dwDesiredAccess,
            dwShareMode,
            lpSecurityAttributes,
            dwCreationDisposition,
                dwFlags,
                template);

            if (handle.IsInvalid)
            {
                throw new FileWin32Exception(lpFileName);
            }

            return handle;
        }

        /// <summary>
        /// Passes the flags through unchanged, without the reparse-point and backup flags that
        /// CreateFile adds.
        /// </summary>
        public SafeFileHandle CreateFileWithEfsSupport(
            string lpFileName,
            uint dwDesiredAccess,
            uint dwShareMode,
            IntPtr lpSecurityAttributes,
            uint dwCreationDisposition,
            uint dwFlagsAndAttributes)
        {
            return UtilityWrapper.CreateFileWithEfsSupport(
                lpFileName,
                dwDesiredAccess,
                dwShareMode,
                lpSecurityAttributes,
                dwCreationDisposition,
                dwFlagsAndAttributes);
        }

        /// <summary>
        /// Reads creation and last-write times through a ReadAttributes handle; the last-access
        /// time is fetched because the API wants it, then thrown away.
        /// </summary>
        public void GetFileTime(string path, out System.Runtime.InteropServices.ComTypes.FILETIME lpCreationTime, out System.Runtime.InteropServices.ComTypes.FILETIME lpLastWriteTime)
        {
            using (SafeFileHandle handle = CreateFile(path, (uint)Win32.FileAccess.ReadAttributes))
            {
                System.Runtime.InteropServices.ComTypes.FILETIME lastAccessTime;
                if (!win32.GetFileTime(handle, out lpCreationTime, out lastAccessTime, out lpLastWriteTime))
                {
                    throw new FileWin32Exception(path);
                }
            }
        }

        /// <summary>
        /// Passes a null last-access pointer, so only creation and last-write times change and the
        /// last-access time stays as it is.
        /// </summary>
        public void SetFileTime(string path, ref System.Runtime.InteropServices.ComTypes.FILETIME lpCreationTime, ref System.Runtime.InteropServices.ComTypes.FILETIME lpLastWriteTime)
        {
            using (SafeFileHandle handle = CreateFile(path, (uint)Win32.FileAccess.WriteAttributes))
            {
                IntPtr lastAccessTime = IntPtr.Zero;
                if (!win32.SetFileTime(handle, ref lpCreationTime, lastAccessTime, ref lpLastWriteTime))
                {
                    throw new FileWin32Exception(path);
                }
            }
        }

        /// <summary>
        /// Reads the handle's three times and writes the first and third back, in the same
        /// positions GetFileTime above uses for creation and last-write time, with no last-access
        /// time. Both calls throw a FileWin32Exception with no path.
        /// </summary>
        public void PreserveFileTime(SafeFileHandle handle)
        {
            // Zeroed placeholders; the out arguments of GetFileTime overwrite them before they are
            // used.
            System.Runtime.InteropServices.ComTypes.FILETIME accessTime = CreateFileTime();
            System.Runtime.InteropServices.ComTypes.FILETIME createTime = CreateFileTime();
            System.Runtime.InteropServices.ComTypes.FILETIME writeTime = CreateFileTime();
            IntPtr ignoredAsLastAccessTimeNotNeeded = IntPtr.Zero;

            if (!win32.GetFileTime(handle, out createTime, out writeTime, out accessTime))
            {
                throw new FileWin32Exception();
            }

            if (!win32.SetFileTime(handle, ref createTime, ignoredAsLastAccessTimeNotNeeded, ref accessTime))
            {
                throw new FileWin32Exception();
            }
        }

        /// <summary>
        /// Returns a FILETIME with both halves set to 0.
        /// </summary>
        private System.Runtime.InteropServices.ComTypes.FILETIME CreateFileTime()
        {
            System.Runtime.InteropServices.ComTypes.FILETIME accessTime;
            accessTime.dwHighDateTime = 0;
            accessTime.dwLowDateTime = 0;
            return accessTime;
        }

        /// <summary>
        /// Returns the raw cast with no error check, so a missing path gives the invalid value (-1)
        /// rather than an exception.
        /// </summary>
        public FileAttributes GetFileAttributes(string path)
        {
            return (FileAttributes)win32.GetFileAttributes(path);
        }

        /// <summary>
        /// Creates or truncates the file with exclusive access, then moves the file pointer to
        /// fileSize from the start and sets end-of-file there, so a fileSize of 4096 leaves a
        /// 4096-byte file.
        /// </summary>
        public void CreateEmptyFile(string lpFileName, uint dwFlagsAndAttributes, long fileSize)
        {
            IntPtr attributes = IntPtr.Zero;
            /* FILE_GENERIC_WRITE */
            using (SafeFileHandle handle = CreateFile(lpFileName, 1179926, 0, attributes, (uint)Win32.CreationDisposition.CreateAlways, dwFlagsAndAttributes))
            {
                IntPtr moveMethod = IntPtr.Zero;
                // The arguments follow SetFilePointerEx: distance, a null pointer for the new
                // position, and move method 0 for counting from the start of the file.
                if (!win32.SetFilePointerEx(handle.DangerousGetHandle(), fileSize, moveMethod, 0))
                {
                    throw new FileWin32Exception(lpFileName);
                }

                if (!win32.SetEndOfFile(handle.DangerousGetHandle()))
                {
                    throw new FileWin32Exception(lpFileName);
                }
            }
        }

        //In Win32 API it says attributes could be 0 causing the function to fail.

        //The following link sheds lights on a possible cause for the problem
        //Also, 'normal' is sufficient for unhiding the folder.
        //http://blogs.msdn.com/b/oldnewthing/archive/2009/07/30/9852864.aspx
        private static FileAttributes ScrubAttributes(FileAttributes attributes)
        {
            // Removes each flag in unsettable, which SetFileAttributes cannot set directly. For
            // example ReadOnly|Directory (0x11) becomes ReadOnly (0x1), while Directory|Compressed
            // becomes 0 and is replaced by Normal.
            FileAttributes ret = attributes;
            foreach (FileAttributes fileAttribute in unsettable)
            {
                ret &= ~(fileAttribute);
            }
            if (ret == 0)
            {
                return FileAttributes.Normal;
            }
            return ret;
        }

        /// <summary>
        /// Throws FileWin32Exception with both paths when the move fails; MoveFile calls this with
        /// ReplaceExisting.
        /// </summary>
        public void MoveFileEx(string source, string target, Win32.MoveFileFlags flags)
        {
            if (!win32.MoveFileEx(source, target, flags))
            {
                throw new FileWin32Exception(source, target);
            }
        }

        /* Use GetFileInfo. */
        private static readonly int[] allowedErrorCodes =
        {
            Win32.ErrorFileNotFound, Win32.ErrorPathNotFound, Win32.Errors.ERROR_INVALID_NAME, 161 /* ERROR_BAD_PATHNAME */, Win32.Errors.ERROR_DIRECTORY,
        };

        /// <summary>
        /// Linear scan of the five codes, which GetFileInfo treats as "no such entry" rather than
        /// as errors.
        /// </summary>
        private bool AllowedErrorCode(int errorCode)
        {
            foreach (int allowedErrorCode in allowedErrorCodes)
            {
                if (errorCode == allowedErrorCode)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Uses FindFirstFile, so on success it returns the data of the first matching entry and
        /// closes the search handle at once. Returns null for the allowed not-found and bad-name
        /// errors, and throws with the error code otherwise.
        /// </summary>
        public Win32Defs.FileSystemEntryInfo? GetFileInfo(string path)
        {
            Win32Defs.FileSystemEntryInfo sysInfo;
            sysInfo = new Win32Defs.FileSystemEntryInfo();

            IntPtr handle = win32.FindFirstFile(path, out sysInfo);

            if (handle != Win32.InvalidHandleValue)
            {
                win32.FindClose(handle);
                return sysInfo;
            }

            // Read right after the failed FindFirstFile so no other call can overwrite the error
            // first.
            int lastError = T.Self.GetLastWin32Error();
            if (AllowedErrorCode(lastError))
            {
                return null;
            }

            throw new FileWin32Exception(lastError, path);
        }

        /// <summary>
        /// Creates or truncates the file for exclusive writing and hands the open handle to the
        /// non-throttled stream factory without disposing it here.
        /// </summary>
        public IFileStream CreateNonThrottledFileStream(string path)
        {
            IntPtr attributes = IntPtr.Zero;
            /* FILE_GENERIC_WRITE */
            SafeFileHandle fileHandle = CreateFile(path, 1179926, 0, attributes, (uint)Win32.CreationDisposition.CreateAlways, (uint)Win32.FileAttributes.Normal);
            return T.Self.CreateNonThrottledFileStream(path, fileHandle, FileAccess.Write);
        }

        /// <summary>
        /// Same open as CreateNonThrottledFileStream, but the handle goes to the throttled stream
        /// factory.
        /// </summary>
        public IFileStream CreateThrottledFileStream(string path)
        {
            IntPtr attributes = IntPtr.Zero;
            /* FILE_GENERIC_WRITE */
            SafeFileHandle fileHandle = CreateFile(path, 1179926, 0, attributes, (uint)Win32.CreationDisposition.CreateAlways, (uint)Win32.FileAttributes.Normal);
            return T.Self.CreateThrottledFileStream(path, fileHandle, FileAccess.Write);
        }

        /// <summary>
        /// Opens with zero access, enough to read metadata, and reports the link count, the 64-bit
        /// file index, attributes and two times from one GetFileInformationByHandle call.
        /// </summary>
        public void GetHardLinkInfo(string path, out long fileIndex, out int numberOfLinks, out FileAttributes fileAttributes, out System.Runtime.InteropServices.ComTypes.FILETIME creationTime, out System.Runtime.InteropServices.ComTypes.FILETIME lastWriteTime)
        {
            using (SafeHandle handle = CreateFile(path, 0))
            {
                if (handle.IsInvalid)
                {
                    throw new FileWin32Exception(path);
                }

                Win32Defs.BY_HANDLE_FILE_INFORMATION info;
                info = new Win32Defs.BY_HANDLE_FILE_INFORMATION();

                if (!win32.GetFileInformationByHandle(handle.DangerousGetHandle(), out info))
                {
                    throw new FileWin32Exception(path);
                }

                numberOfLinks = (int)info.NumberOfLinks;
                // Joins the two 32-bit halves, so high 1 and low 2 give 4294967298; files that
                // share this index on one volume are hard links to the same data.
                fileIndex = ((long)info.FileIndexHigh << 32) | info.FileIndexLow;
                fileAttributes = (FileAttributes)info.FileAttributes;
                creationTime = info.CreationTime;
                lastWriteTime = info.LastWriteTime;
            }
        }

        /// <summary>
        /// Creates link as a new name for existing through UtilityWrapper.
        /// </summary>
        public void MakeHardLink(string existing, string link)
        {
            UtilityWrapper.MakeHardLink(existing, link);
        }

        /// <summary>
        /// True for a major OS version of 5 or lower.
        /// </summary>
        private static bool IsXp()
        {
            return T.Self.GetOsVersion().Version.Major <= 5;
        }

        /// <summary>
        /// Throws NotImplementedException on major version 5 or lower; otherwise UtilityWrapper
        /// lists the links for the handle on the given drive letter.
        /// </summary>
        public IEnumerable<string> GetHardLinks(IntPtr handle, char driveLetter)
        {
            if (IsXp())
            {
                throw new NotImplementedException();
            }

            return UtilityWrapper.GetHardLinks(handle, driveLetter);
        }

        /// <summary>
        /// Encryption is done with the System attribute removed, and the original attributes are
        /// put back afterwards. If encryption throws, that exception propagates before the restore
        /// step runs.
        /// </summary>
        public void EncryptFile(string path)
        {
            logger.TraceFormat("EncryptFile: {0}", path);

            FileAttributes originalAttributes = RemoveSystemAttributeIfNeeded(path);

            EncryptNonSystemFile(path);

            RestoreSystemAttributeIfNeeded(path, originalAttributes);
        }

        /// <summary>
        /// Returns the attributes as they were, System included, so RestoreSystemAttributeIfNeeded
        /// can decide whether to act. Throws a Win32Exception carrying the last error when the
        /// attributes cannot be read or changed.
        /// </summary>
        private FileAttributes RemoveSystemAttributeIfNeeded(string path)
        {
            FileAttributes attributes = (FileAttributes)win32.GetFileAttributes(path);
            if (attributes == INVALID_FILE_ATTRIBUTES)
            {
                logger.WarnFormat("RemoveSystemAttributeIfNeeded - can't get attributes for: {0}", path);
                throw new Win32Exception(T.Self.GetLastWin32Error());
            }

            if ((attributes & FileAttributes.System) == 0)
            {
                return attributes;
            }

            FileAttributes scrubbed = attributes & ~FileAttributes.System;
            if (!win32.SetFileAttributes(path, scrubbed))
            {
                logger.WarnFormat("RemoveSystemAttributeIfNeeded - can't set attributes {0} for: {1}", scrubbed, path);
                throw new Win32Exception(T.Self.GetLastWin32Error());
            }

            return attributes;
        }

        /// <summary>
        /// Error 1115 is rethrown as a plain Win32Exception, while every other failure becomes a
        /// CantEncryptFileException wrapping one, so callers can tell a shutdown apart from an
        /// ordinary encryption failure.
        /// </summary>
        private void EncryptNonSystemFile(string path)
        {
            if (win32.EncryptFile(path))
            {
                return;
            }

            int ret = T.Self.GetLastWin32Error();
            logger.WarnFormat("EncryptNonSystemFile - can't encrypt {0}, error: {1}", path, ret);

            if (ret == 1115 /* ERROR_SHUTDOWN_IN_PROGRESS */)
            {
                throw new Win32Exception(ret);
            }

            throw new CantEncryptFileException(string.Format("Failed to encrypt file {0} error {1}", path, ret), new Win32Exception(ret));
        }

        /// <summary>
        /// Only acts when System was originally set, and then writes back the whole original
        /// attribute set rather than just that bit.
        /// </summary>
        private void RestoreSystemAttributeIfNeeded(string path, FileAttributes originalAttributes)
        {
            if ((originalAttributes & FileAttributes.System) == 0)
            {
                return;
            }

            if (!win32.SetFileAttributes(path, originalAttributes))
            {
                logger.WarnFormat("RestoreSystemAttributeIfNeeded - failed to set attributes {0} on {1}", originalAttributes, path);
                throw new Win32Exception(T.Self.GetLastWin32Error());
            }
        }

        /// <summary>
        /// Throws a Win32Exception with the last error when decryption fails.
        /// </summary>
        public void DecryptFile(string path)
        {
            logger.TraceFormat("DecryptFile: {0}", path);

            if (!win32.DecryptFile(path))
            {
                int error = T.Self.GetLastWin32Error();
                logger.WarnFormat("Failed to decrypt file: {0} error: {1}", path, error);
                throw new Win32Exception(error);
            }
        }

        /// <summary>
        /// Logs and delegates entirely to UtilityWrapper.
        /// </summary>
        public void EncryptAsLoggedOnUser(string path)
        {
            logger.TraceFormat("EncryptAsLoggedOnUser: {0}", path);

            UtilityWrapper.EncryptFileAsLoggedOnUser(path);
        }

        /// <summary>
        /// Uses default security and goes through T.Self.GetWin32FileSystem(), so the
        /// three-argument overload that is actually called may be a different implementation.
        /// </summary>
        public void CreateDirectoryAndSetCompression(string path, bool compress)
        {
            IntPtr securityAttributes = IntPtr.Zero;
            T.Self.GetWin32FileSystem().CreateDirectoryAndSetCompression(path, securityAttributes, compress);
        }

        /// <summary>
        /// Creates the directory and its parents, then changes compression only when the current
        /// Compressed bit differs from the request. A failure to change it is only logged by
        /// SafeSetCompression.
        /// </summary>
        public void CreateDirectoryAndSetCompression(string path, IntPtr securityAttributes, bool compress)
        {
            IWin32FileSystem fileSystem = T.Self.GetWin32FileSystem();

            fileSystem.CreateDirectory(path, securityAttributes);

            FileAttributes attributes = fileSystem.GetFileAttributes(path);

            if (IsFlagSet(attributes, FileAttributes.Compressed) != compress)
            {
                fileSystem.SafeSetCompression(path, compress);
            }
        }

        /// <summary>
        /// True when any bit of flag is set in attributes.
        /// </summary>
        private static bool IsFlagSet(FileAttributes attributes, FileAttributes flag)
        {
            return ((attributes & flag) != 0);
        }

        /// <summary>
        /// Trims trailing backslashes before QueryDosDevice, since a name such as "C:\" must be
        /// passed as "C:". A zero return throws a Win32Exception built from the last error.
        /// </summary>
        public string GetVolumeDevice(string volume)
        {
            const int MAX_PATH = 260;
            StringBuilder buffer = new StringBuilder(MAX_PATH);
            string normalized = NormalizeLogicalDriveName(volume);

            uint status = win32.QueryDosDevice(normalized, buffer,MAX_PATH);
            if (status == 0)
            {
                throw new Win32Exception();
            }

            return buffer.ToString();
        }

        /// <summary>
        /// Removes every trailing backslash, not just one.
        /// </summary>
        private string NormalizeLogicalDriveName(string logicalDrive)
        {
            return logicalDrive.TrimEnd(new char[] {'\\'});
        }

        /// <summary>
        /// Fetched once per instance at construction; every raw API call in this class goes through
        /// it.
        /// </summary>
        private readonly IWin32Api win32 = T.Self.GetWin32Api();

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(Win32FileSystem));
        /// <summary>
        /// Flags that ScrubAttributes removes before SetFileAttributes; compression is applied
        /// separately through the compression calls.
        /// </summary>
        private static readonly FileAttributes[] unsettable = new[] {FileAttributes.Compressed, FileAttributes.Device, FileAttributes.Directory, FileAttributes.Encrypted, FileAttributes.ReparsePoint, FileAttributes.SparseFile };
    }

    /// <summary>
    /// Carries no message, data or inner exception.
    /// </summary>
    public class NoSuchValueException : Exception
    {
         public NoSuchValueException() { }
    }
}
