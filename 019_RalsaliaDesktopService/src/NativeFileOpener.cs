/*
 * Opens files for reading through a Win32 file-system wrapper and collects a security blob and
 * reparse data for metadata. OpenFileRead returns null for a missing path, and otherwise wraps the
 * raw handle in a read stream. If opening fails on an encrypted file, the error becomes an
 * EFS-specific exception; any other error is rethrown. GetMetadata reads security from the volume
 * root when isVolume is set.
 */
namespace Ralsalia.Desktop.Service
{
    using Microsoft.Win32.SafeHandles;
    using System;
    using System.IO;

    using Ralsalia.Common.Exceptions;
    using Ralsalia.Common.FileSystem;
    using Ralsalia.Common.Resources;
    using Ralsalia.Desktop.Common;

    public class NativeFileOpener : INativeFileOpener
    {
        private readonly IWin32FileSystem win32FileSystem = T.Self.GetWin32FileSystem();

        public IFileStream OpenFileRead(string path)
        {
            // A missing file yields null instead of an exception, so callers must check the
            // result.
            if (!win32FileSystem.FileExists(path))
            {
                return null;
            }
            try
            {
                IntPtr pSecurity = IntPtr.Zero;
                SafeFileHandle handle = win32FileSystem.CreateFileWithEfsSupport(
                    path,
                    0x120089u,   // FILE_GENERIC_READ
                    0x1u,        // FILE_SHARE_READ
                    pSecurity,
                    0x3u,        // OPEN_EXISTING
                    0x2000000u   // FILE_FLAG_BACKUP_SEMANTICS
                );
                return T.Self.CreateThrottledFileStream(path, handle, FileAccess.Read);
            }
            catch (Exception ex)
            {
                // Attributes are read only after the open has failed, so a successful open pays
                // nothing for the encryption check.
                if (IsEfsFile(path))
                {
                    throw new EFSFileException(EventCode.GetDesktopMessage(11003), ex);
                }
                // A bare rethrow keeps the original exception and its stack trace.
                throw;
            }

        }

        private bool IsEfsFile(string path)
        {
            FileAttributes attributes = win32FileSystem.GetFileAttributes(path);
            return EfsUtils.IsEncrypted(attributes);
        }

        public MetaData GetMetadata(string path, bool isVolume)
        {
            // For a volume, "C:" becomes "C:\" through RootDir; other paths are used as given.
            string parentPath = isVolume ? RootDir(path) : path;
            byte[] winSecContainer = T.Self.GetWin32Security().GetGeneralizedFileSecurity(parentPath);
            byte[] reparseBuffer = GetReparseBuffer(path, isVolume);
            // The attributes argument is always zero here rather than a value read from disk.
            return new MetaData((System.IO.FileAttributes)0, winSecContainer, reparseBuffer, isVolume);
        }

        private byte[] GetReparseBuffer(string path, bool isVolume)
        {
            if (isVolume)
            {
                // Root dir reparse buffer is always null
                return null;
            }
            FileAttributes attributes = win32FileSystem.GetFileAttributes(path);
            // Only paths carrying the ReparsePoint attribute reach the native reparse-buffer read;
            // all others return null.
            if ((attributes & FileAttributes.ReparsePoint) == 0)
            {
                // File has no reparse buffer
                return null;
            }
            return win32FileSystem.GetReparseBuffer(path);
        }

        private static string RootDir(string path)
        {
            // Appends a backslash only when one is missing, so "D:" becomes "D:\" and "D:\" stays
            // unchanged.
            if (path.EndsWith("\\"))
            {
                return path;
            }
            return path + "\\";
        }
    }
}
