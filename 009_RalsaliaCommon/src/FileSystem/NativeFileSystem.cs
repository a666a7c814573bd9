using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Logger;
using static Ralsalia.Common.PathUtils;
using Ralsalia.Common.Stat;
using Ralsalia.Common.Time;
using Ralsalia.Common.Win32Interop;

namespace Ralsalia.Common.FileSystem
{
    public class NativeFileSystem : FileSystemCommonBase
    {
        private const string MetaStreamName = @":MirageMeta";
        private const int DefaultExistsRetries = 3;
        private const int DefaultExistsSleepTime = 0;
        private const int ErrorHandleEof = 38;
        private const int ErrorInvalidParameter = 87;

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(NativeFileSystem));
        private readonly bool useAsyncIo;
        private readonly int ioBlockSize;
        private readonly int existsRetries;
        private readonly int existsSleepTime;
        private static readonly StatManager<CounterNames> statMgr = StatManager<CounterNames>.Instance;

        protected readonly IWin32 win32;

        protected readonly IIoThreadPool threadPool;

        static NativeFileSystem()
        {
            // Runs once, before any instance is used, so paths can be resolved.
            PathOp.InitBasePath();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NativeFileSystem"/> class.
        /// It uses async file I/O based on config "useAsyncIo" (defaults to true).
        /// </summary>
        /// <param name="threadPool">The thread pool to be used for async I/O.</param>
        public NativeFileSystem(IIoThreadPool threadPool)
            : this(threadPool, Win32Real.CreateWin32())
        {}

        /// <summary>
        /// Initializes a new instance of the <see cref="NativeFileSystem"/> class.
        /// It uses async file I/O based on config "useAsyncIo" (defaults to true).
        /// It uses given win32 interface.
        /// </summary>
        /// <param name="threadPool">The thread pool to be used for async I/O.</param>
        /// <param name="win32">The win32.</param>
        public NativeFileSystem(IIoThreadPool threadPool, IWin32 win32)
        {
            this.threadPool = threadPool;
            this.win32 = win32;
            // The config value is read once here; it decides both the overlapped flag and which
            // stream wraps the handle.
            useAsyncIo = ConfigEnvironment.GetConfigBool("useAsyncIo", true);
            ioBlockSize = ConfigEnvironment.GetConfigNumericInt("ioBlockSize", 0x10000);
            existsRetries = ConfigEnvironment.GetConfigNumericInt("fileSystemRetriesOnTempError", DefaultExistsRetries);
            existsSleepTime = ConfigEnvironment.GetConfigNumericInt("fileSystemPauseOnTempError", DefaultExistsSleepTime);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NativeFileSystem"/> class.
        /// </summary>
        /// <param name="threadPool">The thread pool to be used for async I/O.</param>
        /// <param name="win32">The win32.</param>
        /// <param name="useAsync">controls whether to use async I/O or not</param>
        public NativeFileSystem(IIoThreadPool threadPool,IWin32 win32, bool useAsync)
        {
            this.threadPool = threadPool;
            this.win32 = win32;
            useAsyncIo = useAsync;
            ioBlockSize = ConfigEnvironment.GetConfigNumericInt("ioBlockSize", 0x10000);
            existsRetries = ConfigEnvironment.GetConfigNumericInt("fileSystemRetriesOnTempError", DefaultExistsRetries);
            existsSleepTime = ConfigEnvironment.GetConfigNumericInt("fileSystemPauseOnTempError", DefaultExistsSleepTime);
        }

        /// <summary>
        /// Opens a <see cref="IFileStream"/> on the given path, with the specified mode and with the
        /// specified read, write permissions and share flags.
        /// </summary>
        /// <param name="properties">Describeds the file to be opened.</param>
        /// <param name="openMode">One of the enumeration values that specifies the mode that the OS will use to open the file.</param>
        /// <param name="accessMask">A bitwise combination of one or more of the enumeration values that specifies the mode
        /// that the OS will use to open the file.</param>
        /// <param name="shareMode">A FileShare enumeration value that specifies the type of access that other threads will have
        /// to the file.</param>
        /// <param name="flags">Additional options on what to do for the file stream.</param>
        /// <returns>A <see cref="IFileStream"/> initialized as described above. Null in case source file doesn't exists</returns>
        public override IFileStream OpenFile(FileProperties properties, FileMode openMode, FileAccess accessMask, FileShare shareMode, FileStreamFlags flags)
        {
            IntPtr handle;
            string path = properties.path;
            try {
                handle = NativeOpenFile(path, openMode, accessMask, shareMode, flags);
            } catch (Exception e) {
                e.Data["path"] = path;
                e.Data["mode"] = openMode;
                e.Data["mask"] = accessMask;
                e.Data["shareMode"] = shareMode;
                throw;
            }

            // A zero handle means the file was missing in a non-create mode, so callers get null.
            if (handle == IntPtr.Zero)
                return null;
            // The async path wraps the raw handle in the native stream, which uses the thread pool
            // for overlapped I/O.
            if (useAsyncIo)
                return new BufferedFileStream(new NativeFileStream(path, handle, win32, threadPool), null, true);

            // The safe handle owns the raw handle and closes it when the stream is disposed.
            FileStream file = new FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(handle, true), accessMask, ioBlockSize, useAsyncIo);
            return new BufferedFileStream(new ManagedFileStream(path, file), null, true);
        }

        public override List<string> ListFiles(string dirPath)
        {
            try {
                return ListDirMembers(dirPath, false);
            } catch (Exception e) {
                e.Data["path"] = dirPath;
                throw;
            }
        }

        public override List<string> ListDirectories(string dirPath)
        {
            try {
                return ListDirMembers(dirPath, true);
            } catch (Exception e) {
                e.Data["path"] = dirPath;
                throw;
            }
        }

        public override IEnumerable<FileEntryInfo> EnumerateDirectoryContents(string dirPath)
        {
            StringBuilder path = PathOp.GetFullPath(dirPath);
            path.Append("\\*");

            Win32.Win32FindData findData;
            // The handle-returning find starts only on the first MoveNext, as this method is an
            // iterator; a missing folder yields an empty sequence.
            IntPtr find = win32.FindFirstFileW(path, out findData);
            if (find == Win32.InvalidHandleValue) {
                int res = win32.GetLastWin32Error();
                if (NotFound(res)) {
                    yield break;
                }
                Win32Error.ThrowProperIo(res);
            }

            try {
                do {
                    // The dot entries for the folder itself and its parent are skipped so callers
                    // see only real children.
                    if (string.Equals(findData.cFileName, ".") || string.Equals(findData.cFileName, ".."))
                        continue;
                    
                    yield return ToFileEntryInfo(findData);
                } while (win32.FindNextFileW(find, out findData));

                // The loop ends when the next-file call fails; only the no-more-files error means
                // normal completion.
                int lastError = win32.GetLastWin32Error();
                if (lastError != Win32.ErrorNoMoreFiles) {
                    Win32Error.ThrowProperIo(lastError);
                }
            } finally {
                // Runs also when the caller stops enumerating early and disposes the iterator, so
                // the find handle is not leaked.
                win32.FindClose(find);
            }
        }

        private static FileEntryInfo ToFileEntryInfo(Win32.Win32FindData findData)
        {
            bool isDir = (findData.dwFileAttributes & Win32.FileAttributes.Directory) != 0;
            // Combines the two 32-bit halves of the size, e.g. high 1 and low 16 give 4294967312
            // bytes; the shift is done on a long so the high half is not lost.
            long size = ((long) findData.nFileSizeHigh << 32) + findData.nFileSizeLow;
            DateTime ct = TimeUtils.FileTimeToDateTime(findData.ftCreationTime);
            DateTime mt = TimeUtils.FileTimeToDateTime(findData.ftLastWriteTime);
            DateTime at = TimeUtils.FileTimeToDateTime(findData.ftLastAccessTime);
            return new FileEntryInfo(findData.cFileName, isDir, size, ct, mt, at);
        }

        public override List<string> EnumerateStreams(FileProperties properties)
        {
            string path = properties.path;
            try
            {
                Win32.Win32FindStreamData findStreamData;
                StringBuilder fullpath = PathOp.GetFullPath(path);
                IntPtr find = win32.FindFirstStreamW(fullpath, out findStreamData);
                List<string> streams = new List<string>();

                if (find == Win32.InvalidHandleValue)
                    ThrowOnEnumerateStreamsFailure(path);

                try
                {
                    string name;
                    do
                    {
                        name = ExtractStreamName(findStreamData.cStreamName);
                        // An empty name is the file's default unnamed data stream, which is left
                        // out of the list.
                        if (!String.IsNullOrEmpty(name))
                            streams.Add(name);
                    } while (win32.FindNextStreamW(find, out findStreamData));

                    int lastError = win32.GetLastWin32Error();
                    // The stream find functions end with the handle-EOF error, not the
                    // no-more-files error the folder enumeration uses.
                    if (lastError != ErrorHandleEof)
                        Win32Error.ThrowProperIo(lastError);
                }
                finally
                {
                    win32.FindClose(find);
                }

                return streams;
            }
            catch (EntryPointNotFoundException)
            {
                throw new StreamEnumerationNotSupported(path);
            }
            catch (Exception e)
            {
                e.Data["path"] = path;
                throw;
            }
        }

        private void ThrowOnEnumerateStreamsFailure(string path)
        {
            int error = win32.GetLastWin32Error();
            // Invalid parameter or handle EOF on the first call are taken as the volume not
            // supporting streams, reported as a distinct exception.
            if (error == ErrorInvalidParameter || error == ErrorHandleEof)
                throw new StreamEnumerationNotSupported(path);

            Win32Error.ThrowProperIo(error);
        }

        /// <summary>
        /// Copies an existing file to a new file.
        /// Overwriting a file of the same name is allowed.
        /// </summary>
        /// <param name="properties">Describeds the file to be copied.</param>
        /// <param name="dstPath">The path of the new file.</param>
        public override void CopyFile(FileProperties properties, string dstPath)
        {
            StringBuilder realSrcPath = null, realDstPath = null;
            try
            {
                realSrcPath = PathOp.GetFullPath(properties.path);
                realDstPath = PathOp.GetFullPath(dstPath);
                if (!win32.CopyFileW(realSrcPath, realDstPath, false))
                {
                    int res = win32.GetLastWin32Error();
                    // Only a not-found error triggers parent creation and a single retry; other
                    // copy errors are thrown at once.
                    if (!NotFound(res))
                        Win32Error.ThrowProperIo(res);

                    // The parent is built from the destination path, so a missing source also
                    // gives a second attempt whose error is then thrown.
                    CreateParentDir(realDstPath, realDstPath.Length);
                    if (!win32.CopyFileW(realSrcPath, realDstPath, false))
                        Win32Error.ThrowProperIo();
                }
            }
            catch (Exception e)
            {
                e.Data["srcPath"] = properties.path;
                e.Data["dstPath"] = dstPath;
                e.Data["realSrcPath"] = realSrcPath;
                e.Data["realDstPath"] = realDstPath;
                throw;
            }
        }

        /// <summary>
        /// Gets the id.
        /// Indicates the type of the underlying FileSystem, whether its the Local FS or FTP FS. Used for optimizing
        /// local file transfer (between local filesystems, simply performs CopyFile without the help of local filter driver.
        /// </summary>
        /// <value>The id.</value>
        public override FileSystemId Id
        {
            get { return FileSystemId.Undefined; }
        }

        /// <summary>
        /// Moves an existing file or a directory, including its children.
        /// </summary>
        /// <param name="srcProperties">Describes the file or directory to be moved.</param>
        /// <param name="dstPath">The new name for the file or directory.
        /// The new name must not already exist.</param>
        public override void MoveFile(FileProperties srcProperties, string dstPath)
        {
            DateTime begin = DateTime.Now;
            StringBuilder realSrcPath = null, realDstPath = null;
            try
            {
                realSrcPath = PathOp.GetFullPath(srcProperties.path);
                realDstPath = PathOp.GetFullPath(dstPath);
                logger.VerboseFormat("Move file {0} -> {1}", realSrcPath, realDstPath);
                // Missing destination folders are created and the move is tried once more, as for
                // copies.
                if (!win32.MoveFileW(realSrcPath, realDstPath))
                {
                    int res = win32.GetLastWin32Error();
                    if (!NotFound(res))
                        Win32Error.ThrowProperIo(res);

                    CreateParentDir(realDstPath, realDstPath.Length);
                    if (!win32.MoveFileW(realSrcPath, realDstPath))
                        Win32Error.ThrowProperIo();
                }
            }
            catch (Exception e)
            {
                e.Data["srcPath"] = srcProperties.path;
                e.Data["dstPath"] = dstPath;
                e.Data["realSrcPath"] = realSrcPath;
                e.Data["realDstPath"] = realDstPath;
                throw;
            }

            // The timing sample is recorded only when the move succeeds.
            statMgr.AddTimeSample(CounterNames.FileSystemMoveTime, begin);
        }

        public override void MoveDir(string srcPath, string dstPath)
        {
            MoveFile(new FileProperties { path = srcPath }, dstPath);
        }

        public override bool DeleteFile(FileProperties properties)
        {
            StringBuilder realPath = null;
            try
            {
                realPath = PathOp.GetFullPath(properties.path);
                return DeleteFile(realPath);
            }
            catch (Exception e)
            {
                e.Data["path"] = properties.path;
                e.Data["realPath"] = realPath;
                throw;
            }
        }

        public override void DeleteDir(FileProperties properties, bool recursive)
        {
            StringBuilder realPath = null;
            try
            {
                realPath = PathOp.GetFullPath(properties.path);
                if (recursive)
                    RecurseDeleteDir(realPath);
                else
                    ShallowDeleteDir(realPath);
            }
            catch (Exception e)
            {
                e.Data["path"] = properties.path;
                e.Data["realPath"] = realPath;
                throw;
            }
        }

        /// <summary>
        /// Retrieves the size of a specified file.
        /// </summary>
        /// <param name="properties">Describeds the file.</param>
        /// <returns>The size of the specified file.</returns>
        /// <exception cref="UnauthorizedAccessException">If the file cannot be accesse.</exception>
        public override long GetFileSize(FileProperties properties)
        {
            StringBuilder realPath = PathOp.GetFullPath(properties.path);
            Win32.Win32FileAttributeData data;
            if (!win32.GetFileAttributesExW(realPath, Win32.FileExInfoLevels.GetFileExInfoStandard, out data))
                Win32Error.ThrowProperIo(win32.GetLastWin32Error());

            // Combines the two 32-bit halves of the size; the high half is shifted as a long, e.g.
            // high 2 and low 0 give 8589934592 bytes.
            return ((long) data.nFileSizeHigh << 32) + data.nFileSizeLow;
        }

        /// <summary>
        /// Truncates the file to a specified size.
        /// </summary>
        /// <param name="properties">Describeds the file.</param>
        /// <param name="fileSize">The new file size.</param>
        public override void SetFileSize(FileProperties properties, long fileSize)
        {
            try
            {
                // Opened without sharing so no other handle sees the size change half done.
                IntPtr handle = NativeOpenFile(properties.path, FileMode.Open, FileAccess.Write,
                                               FileShare.None, FileStreamFlags.None);
                try
                {
                    // Open mode never creates, so a zero handle means the file is missing.
                    if (handle == IntPtr.Zero)
                        throw new FileNotFoundException();
                    // Moving the pointer to fileSize and then setting the end both shrinks and
                    // extends the file.
                    if (!win32.SetFilePointerEx(handle, fileSize, IntPtr.Zero, Win32.MoveMethod.FileBegin))
                        Win32Error.ThrowProperIo();
                    if (!win32.SetEndOfFile(handle))
                        Win32Error.ThrowProperIo();
                }
                finally
                {
                    // Also runs when the handle is zero; in that case the call is given the zero
                    // handle.
                    win32.CloseHandle(handle);
                }
            }
            catch (Exception e)
            {
                e.Data["path"] = properties.path;
                e.Data["fileSize"] = fileSize;
                throw;
            }
        }

        /// <summary>
        /// Determines whether the given file exists.
        /// </summary>
        /// <param name="properties">Describeds the file.</param>
        /// <returns>True if the caller has the required permissions and pathName contains
        /// the name of an existing directory or file; otherwise, the return value is false.</returns>
        public override bool Exists(FileProperties properties)
        {
            StringBuilder realPath = null;
            try
            {
                realPath = PathOp.GetFullPath(properties.path);
                // Any result but missing counts, so folders also exist by this check.
                return (Exists(realPath) != FindResult.Missing);
            }
            catch (Exception e)
            {
                e.Data["path"] = properties.path;
                e.Data["realPath"] = realPath;
                throw;
            }
        }

        /// <summary>
        /// Determines whether the given directory exists.
        /// </summary>
        /// <param name="dirPath">Path to the directory.</param>
        public override bool IsDir(string dirPath)
        {
            StringBuilder realPath = null;
            try
            {
                realPath = PathOp.GetFullPath(dirPath);
                return Exists(realPath) == FindResult.IsDir;
            }
            catch (Exception e)
            {
                e.Data["path"] = dirPath;
                e.Data["realPath"] = realPath;
                throw;
            }
        }

        public override FileTimes GetFileTimes(FileProperties properties)
        {
            StringBuilder realPath = null;
            string path = properties.path;
            try
            {
                realPath = PathOp.GetFullPath(path);
                // Backup semantics lets the same call open folders as well as files; only
                // attribute-read access is asked for, with full sharing so open files can still be
                // queried.
                IntPtr handle = win32.CreateFileW(realPath, Win32.FileAccess.ReadAttributes,
                    Win32.FileShare.Read | Win32.FileShare.Write | Win32.FileShare.Delete,
                    IntPtr.Zero,
                    Win32.CreationDisposition.OpenExisting,
                    Win32.FileAttributes.BackupSemantics,
                    IntPtr.Zero);

                try
                {
                    if (handle == Win32.InvalidHandleValue)
                        Win32Error.ThrowProperIo();

                    System.Runtime.InteropServices.ComTypes.FILETIME ftCreate, ftAccess, ftWrite;
                    if (!win32.GetFileTime(handle, out ftCreate, out ftAccess, out ftWrite))
                        Win32Error.ThrowProperIo();

                    return new FileTimes(ftCreate, ftAccess, ftWrite);
                }
                finally
                {
                    win32.CloseHandle(handle);
                }
            }
            catch (Exception e)
            {
                e.Data["path"] = path;
                e.Data["realPath"] = realPath;
                throw;
            }
        }

        /// <summary>
        /// Opens an existing <see cref="IFileStream" /> for reading only. If the file is already opened or doesn't exist
        /// returns null.
        /// </summary>
        /// <param name="properties">Describeds the file to be opened.</param>
        /// <returns>An opened file stream for reading only. Returns null if the file is already opened or doesn't exist.</returns>
        public override IFileStream OpenExistingFile(FileProperties properties, FileAccess access)
        {
            return null;
        }

        /// <summary>
        /// Creates the specified directory path relative to the FileSystem
        /// </summary>
        /// <param name="properties">Describeds the directory to be created.</param>
        public override void CreateDirectory(FileProperties properties)
        {
            StringBuilder realPath = null;
            try
            {
                realPath = PathOp.GetFullPath(properties.path);
                CreateDirRecurse(realPath, realPath.Length);
            } catch (Exception e) {
                e.Data["path"] = properties.path;
                e.Data["realPath"] = realPath;
                throw;
            }
        }

        /// <summary>
        /// Sets the meta-data of the file specified by the path.
        /// </summary>
        /// <param name="properties">Describeds the file to be opened.</param>
        /// <param name="metaData">A metadata information structure.</param>
        /// <exception cref="FileNotFoundException">The file does not exist.</exception>
        public override void SetMetadata(FileProperties properties, MetaData metaData)
        {
            try {
                // The metadata lives in an alternate stream of the target, so the target must
                // exist first.
                if (!Exists(properties))
                    throw new FileNotFoundException();

                // Trailing backslashes are removed so a folder path gets the stream suffix
                // directly on its name.
                IFileStream stream = CreateFile(new FileProperties { path = properties.path.TrimEnd('\\') + MetaStreamName });
                try {
                    FileStreamHelper.Write(stream, metaData.Serialize());
                } finally {
                    if (stream != null)
                        stream.Dispose();
                }
            } catch (Exception e) {
                e.Data["path"] = properties.path;
                throw;
            }
        }

        /// <summary>
        /// Gets the meta-data information of the file specified by the path.
        /// If there is no actual information about the file, a default meta-data structure is returned.
        /// </summary>
        /// <param name="properties">Describeds the file to be opened.</param>
        /// <returns>A metadata structure that describes the input file and contains custom data.</returns>
        public override MetaData GetMetadata(FileProperties properties)
        {
            string path = properties.path;
            try {
                // The stream is opened first; a missing stream gives null and the defaults below
                // are used.
                using (IFileStream file = OpenFileRead(new FileProperties { path = path.TrimEnd('\\') + MetaStreamName })) {
                    if (file != null) {
                        byte[] bytes = ArrayAllocator<byte>.Allocate(file.Length);
                        // Reads the whole stream in one call, sized to the stream length.
                        file.Read(bytes, 0, bytes.Length);
                        return MetaData.Deserialize(bytes);
                    }
                }

                // Without a stream, a missing target is reported as not found rather than given
                // defaults.
                if (!Exists(properties))
                    throw new DirectoryNotFoundException(path);

                // Folders and files get different default metadata.
                if (IsDir(path))
                    return MetaData.DefaultDirMetaData;

                return MetaData.DefaultMetaData;
            } catch (Exception e) {
                e.Data["path"] = path;
                throw;
            }
        }

        /// <summary>
        /// Opens a native file handle
        /// </summary>
        /// <param name="path">Native path of the file to be opened.</param>
        /// <param name="mode">One of the enumeration values that specifies the mode that the OS will use to open the file.</param>
        /// <param name="access">A bitwise combination of one or more of the enumeration values that specifies the mode
        /// that the OS will use to open the file.</param>
        /// <param name="share">A FileShare enumeration value that specifies the type of access that other threads will have
        /// to the file.</param>
        /// <param name="flags">Additional options on what to do for the file stream.</param>
        /// <returns>The file handle. Null in case source file doesn't exists</returns>
        protected IntPtr NativeOpenFile(string path, FileMode mode, FileAccess access, FileShare share, FileStreamFlags flags)
        {
            logger.VerboseFormat("Open file {0}, mode={1}, access={2}, share={3}", path, mode, access, share);

            if (mode == FileMode.Append)
                throw new NotSupportedException("Append mode not supported.");
            // Restricts mode to the range that maps one to one onto a creation disposition in the
            // cast below.
            if (mode < FileMode.CreateNew || mode > FileMode.Truncate)
                throw new ArgumentException("File mode not valid.");

            DateTime begin = DateTime.Now;

            // A direct cast works because FileMode values CreateNew through Truncate share their
            // numbers with the Win32 creation dispositions; Append is rejected above because it
            // has no such counterpart.
            Win32.CreationDisposition creationDisposition = (Win32.CreationDisposition) mode;

            Win32.FileAccess desiredAccess;
            switch (access)
            {
                case FileAccess.Write:
                    desiredAccess = Win32.FileAccess.GenericWrite;
                    break;
                case FileAccess.Read:
                    desiredAccess = Win32.FileAccess.GenericRead;
                    break;
                case FileAccess.ReadWrite:
                    // Read-write is given as explicit specific rights rather than generic read
                    // plus generic write.
                    desiredAccess = Win32.FileAccess.ReadControl |
                                   Win32.FileAccess.Synchronize |
                                   Win32.FileAccess.ReadData |
                                   Win32.FileAccess.WriteData |
                                   Win32.FileAccess.AppendData |
                                   Win32.FileAccess.ReadEA |
                                   Win32.FileAccess.WriteEA |
                                   Win32.FileAccess.ReadAttributes |
                                   Win32.FileAccess.WriteAttributes;
                    break;
                default:
                    throw new ArgumentException("File access not valid.");
            }

            // Accepts any combination of Read, Write and Delete, which map directly onto the Win32
            // share flags by the cast below.
            if (share < FileShare.None || share > (FileShare.ReadWrite | FileShare.Delete))
                throw new ArgumentException("File share not valid.");
            Win32.FileShare shareMode = (Win32.FileShare) share;


            Win32.FileAttributes fileAttributes = GetCreateFileAttributes(flags);

            StringBuilder realPath = PathOp.GetFullPath(path);

            IntPtr handle = win32.CreateFileW(realPath, desiredAccess, shareMode, IntPtr.Zero,
                                                 creationDisposition, fileAttributes, IntPtr.Zero);
            if (handle == Win32.InvalidHandleValue) {
                int res = win32.GetLastWin32Error();
                // For open-only dispositions a missing file returns a zero handle, which callers
                // treat as "not found" rather than an error.
                if (!IsCreate(creationDisposition)) {
                    if (NotFound(res))
                        return IntPtr.Zero;
                    Win32Error.ThrowProperIo(res);
                }

                // For create dispositions any failure, not only not-found, triggers creating the
                // parent folders and a single retry.
                CreateParentDir(realPath, realPath.Length);
                handle = win32.CreateFileW(realPath, desiredAccess, shareMode, IntPtr.Zero,
                                                 creationDisposition, fileAttributes, IntPtr.Zero);
            }

            // A failure after the retry is always thrown, so a returned handle is either valid or
            // zero.
            if (handle == Win32.InvalidHandleValue) {
                int res = win32.GetLastWin32Error();
                Win32Error.ThrowProperIo(res);
            }

            statMgr.AddTimeSample(CounterNames.FileSystemOpenTime, begin);

            return handle;
        }

        private static bool IsCreate(Win32.CreationDisposition creationDisposition)
        {
            return creationDisposition == Win32.CreationDisposition.CreateAlways ||
                   creationDisposition == Win32.CreationDisposition.CreateNew ||
                   creationDisposition == Win32.CreationDisposition.OpenAlways;
        }

        private Win32.FileAttributes GetCreateFileAttributes(FileStreamFlags flags)
        {
            Win32.FileAttributes fileAttributes = 0;
            // Overlapped handles are required by the async stream; the managed branch of OpenFile
            // gets a synchronous handle because this flag is then off.
            if (useAsyncIo)
                fileAttributes |= Win32.FileAttributes.Overlapped;
            if ((flags & FileStreamFlags.RandomAccess) != 0)
                fileAttributes |= Win32.FileAttributes.RandomAccess;
            if ((flags & FileStreamFlags.Sequential) != 0)
                fileAttributes |= Win32.FileAttributes.SequentialScan;
            return fileAttributes;
        }

        protected void SetFileAttributes(string path, FileAttributes attributes)
        {
            DateTime begin = DateTime.Now;
            StringBuilder realPath = PathOp.GetFullPath(path);
            // The managed attribute values are cast directly to the Win32 ones, which share their
            // numbers.
            if (!win32.SetFileAttributesW(realPath, (Win32.FileAttributes)attributes)) {
                try {
                    Win32Error.ThrowProperIo();
                } catch (Exception e) {
                    e.Data["path"] = path;
                    e.Data["attributes"] = attributes;
                    throw;
                }
            }

            statMgr.AddTimeSample(CounterNames.FileSystemSetmetaTime, begin);
        }

        protected FileAttributes GetFileAttributes(string path)
        {
            StringBuilder realPath = PathOp.GetFullPath(path);
            Win32.FileAttributes flags = win32.GetFileAttributesW(realPath);
            // The invalid-attributes value is the failure marker; the error code is thrown with
            // the path attached.
            if (flags == Win32.FileAttributes.InvalidFileAttributes) {
                try {
                    Win32Error.ThrowProperIo();
                } catch (Exception e) {
                    e.Data["path"] = path;
                    throw;
                }
            }

            return (FileAttributes) flags;
        }

        private List<string> ListDirMembers(string path, bool listDirs)
        {
            List<string> names = new List<string>();

            // Runs through the full enumeration and keeps either only folders or only files.
            foreach (var entry in EnumerateDirectoryContents(path))
            {
                if (entry.IsDir == listDirs)
                    names.Add(entry.Name);
            }

            return names;
        }

        private static string ExtractStreamName(string name)
        {
            // Stream names are returned as ":name:type"; this keeps the text between the leading
            // colon and the second colon.
            int nameEnd = name.IndexOf(":", 1);
            return name.Substring(1, nameEnd - 1);
        }

        private enum FindResult { Missing, IsFile, IsDir }

        private FindResult Exists(StringBuilder path)
        {
            Win32.FileAttributes res;
            int retries = 0;
            // Loops until the attributes are read, the item is found missing, or the retry budget
            // runs out.
            do {
                res = win32.GetFileAttributesW(path);
                if (res == Win32.FileAttributes.InvalidFileAttributes) {
                    int lastError = win32.GetLastWin32Error();
                    if (NotFound(lastError))
                        return FindResult.Missing;

                    // The counter is raised before the check, so with the default of 3 a temporary
                    // error is retried at most twice before being thrown.
                    if (!ShouldRetry(lastError, ++retries))
                        Win32Error.ThrowProperIo(lastError);

                    // A pause of 0, the default, only yields the rest of the time slice before the
                    // next attempt.
                    Thread.Sleep(existsSleepTime);
                }
            } while (res == Win32.FileAttributes.InvalidFileAttributes);

            if ((res & Win32.FileAttributes.Directory) != 0)
                return FindResult.IsDir;

            return FindResult.IsFile;
        }

        private static int FindLastPathSeparator(StringBuilder path, int len)
        {
            // Scans backwards from len - 1 down to index 1 only; a path with no separator after
            // its first character yields -1.
            for (int i = len - 1; i > 0; i--)
                if (path[i] == '\\')
                    return i;

            return -1;
        }

        private void CreateParentDir(StringBuilder path, int len)
        {
            // Searching stops before index 0, so a separator in the first position is never taken
            // as a parent boundary.
            int sepIndex = FindLastPathSeparator(path, len);
            if (sepIndex == -1)
                throw new DirectoryNotFoundException("Could not find a part of the path.");

            char sepch = path[sepIndex];
            // Temporarily cuts the path at the last separator so the shared builder names the
            // parent folder; the separator is put back after the parent chain exists, so the
            // caller sees its path unchanged when no exception is thrown.
            path[sepIndex] = '\0';
            CreateDirRecurse(path, sepIndex);
            path[sepIndex] = sepch;
        }

        private void CreateDirRecurse(StringBuilder path, int len)
        {
            if (CreateDirAlways(path))
                return;

            int res = win32.GetLastWin32Error();
            if (!NotFound(res))
                Win32Error.ThrowProperIo(res);

            // Only a not-found error leads to creating the parent first; any other failure is
            // thrown at once, so recursion stops at the first folder level that already exists.
            CreateParentDir(path, len);

            // The second attempt reports the original not-found error code if it fails, not the
            // error from this attempt.
            if (!CreateDirAlways(path))
                Win32Error.ThrowProperIo(res);
        }

        private bool CreateDirAlways(StringBuilder path)
        {
            // The last error is read even after success; an existing folder counts as success, so
            // concurrent creators of the same folder do not fail.
            bool success = win32.CreateDirectoryW(path, IntPtr.Zero);
            int lastError = win32.GetLastWin32Error();
            return success || lastError == Win32.ErrorAlreadyExists;
        }

        private bool DeleteFile(StringBuilder path)
        {
            logger.VerboseFormat("Deleting file {0}", path);
            var begin = DateTime.Now;
            int lastError = 0;
            try {
                if (!win32.DeleteFileW(path)) {
                    lastError = win32.GetLastWin32Error();
                    // A missing file is not an error here; false tells the caller nothing was
                    // deleted, and no timing sample is recorded.
                    if (NotFound(lastError))
                        return false;

                    if (lastError != Win32.ErrorAccessDenied)
                        Win32Error.ThrowProperIo(lastError);

                    // Access denied may come from a read-only attribute, so the file is reset to
                    // normal attributes and the delete is tried once more; any other error is
                    // thrown at once.
                    if (!win32.SetFileAttributesW(path, Win32.FileAttributes.Normal)) {
                        logger.DebugFormat("Failed setting normal file attribute to '{0}'", path);
                        Win32Error.ThrowProperIo();
                    }

                    if (!win32.DeleteFileW(path))
                        Win32Error.ThrowProperIo();
                }
            } catch (Exception e) {
                e.Data["path"] = path;
                e.Data["lastWin32Error"] = lastError;
                throw;
            }

            statMgr.AddTimeSample(CounterNames.FileSystemDeleteTime, begin);
            return true;
        }

        private static bool NotFound(int res)
        {
            return res == Win32.ErrorFileNotFound || res == Win32.ErrorPathNotFound;
        }

        private bool ShouldRetry(int res, int retries)
        {
            // Only a bad network path or access denied counts as temporary; every other error is
            // thrown on the first failure.
            return (retries < existsRetries) && (res == Win32.ErrorBadNetpath || res == Win32.ErrorAccessDenied);
        }

        private void RecurseDeleteDir(StringBuilder path)
        {
            // The pattern is appended only for the find call and removed straight after, so the
            // builder names the folder itself again before it is used below.
            path.Append("\\*");
            Win32.Win32FindData findData;
            IntPtr find = win32.FindFirstFileW(path, out findData);
            path.Length -= 2;
            if (find == Win32.InvalidHandleValue) {
                int res = win32.GetLastWin32Error();
                if (NotFound(res))
                    return;

                // Throws from the last error again rather than the saved code; the not-found case
                // above returns silently so a missing folder is not an error.
                Win32Error.ThrowProperIo();
            }

            // Every child path is built by appending to this length and trimming back, so one
            // builder is reused for the whole tree without allocating per entry.
            int len = path.Length;
            try {
                do {
                    if (string.Equals(findData.cFileName, ".") || string.Equals(findData.cFileName, ".."))
                        continue;

                    path.Append("\\");
                    path.Append(findData.cFileName);
                    if ((findData.dwFileAttributes & Win32.FileAttributes.Directory) != 0)
                        RecurseDeleteDir(path);
                    else
                        DeleteFile(path);

                    // Restores the folder path before the next entry; a child failure skips this,
                    // but the exception then leaves the loop anyway.
                    path.Length = len;
                } while (win32.FindNextFileW(find, out findData));

                int lastError = win32.GetLastWin32Error();
                if (lastError != Win32.ErrorNoMoreFiles)
                    Win32Error.ThrowProperIo(lastError);
            } finally {
                win32.FindClose(find);
            }

            // The folder is removed only after all children are gone and the find handle is
            // closed.
            ShallowDeleteDir(path);
        }

        private void ShallowDeleteDir(StringBuilder path)
        {
            if (!win32.RemoveDirectoryW(path)) {
                int res = win32.GetLastWin32Error();
                try {
                    if (res != Win32.ErrorAccessDenied)
                        Win32Error.ThrowProperIo(res);

                    // Access denied may come from a read-only attribute, so the attributes are
                    // reset to plain directory and removal is tried once more.
                    if (!win32.SetFileAttributesW(path, Win32.FileAttributes.Directory)) {
                        logger.DebugFormat("Failed setting 'directory' attribute to '{0}'", path);
                        Win32Error.ThrowProperIo();
                    }

                    if (!win32.RemoveDirectoryW(path))
                        Win32Error.ThrowProperIo();
                } catch (Exception e) {
                    e.Data.Add("Specific dir", path.ToString());
                    throw;
                }
            }
        }
    }
}
