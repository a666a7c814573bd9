/*
 * Creates and removes Windows directory junctions by sending reparse-point control codes through
 * DeviceIoControl, and removes directory trees. CreateJunction makes sure both directories exist,
 * opens the junction directory as a reparse point, builds a mount-point buffer holding the
 * prefixed full target path in UTF-16, copies it to unmanaged memory and sends the set request.
 * DeleteJunction reads the junction's current tag, sends a delete request carrying that tag, then
 * removes the emptied directory. Each failed Win32 call becomes an exception through
 * Win32Error.ThrowProperIo.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using Ralsalia.Common.Win32Interop;
using static Ralsalia.Common.Win32Interop.Win32;

namespace Ralsalia.Common.FileSystem
{
    public class FileSystemUtils : IFileSystemUtils
    {
        #region consts

        /// <summary>
        /// Tag written when creating; DeleteJunction instead reuses the tag read from disk.
        /// </summary>
        private const UInt32 IoReparseTagMountPoint = 0xA0000003;

        /// <summary>
        /// Control codes handed to DeviceIoControl for the set, get and delete requests.
        /// </summary>
        private const Int32 FsctlSetReparsePoint = 0x000900A4;
        private const Int32 FsctlGetReparsePoint = 0x000900A8;
        private const Int32 FsctlDeleteReparsePoint = 0x000900AC;

        #endregion

        public void CreateJunction(string junctionPoint, string targetDir, bool overwrite)
        {
            // Returns the target as a full path after creating any missing directory.
            targetDir = ValidatePaths(junctionPoint, targetDir, overwrite);

            using (var handle = OpenReparsePoint(junctionPoint, Win32.FileAccess.GenericWrite))
            {
                // Each UTF-16 character takes two bytes, so a target of 30 characters after
                // prefixing gives 60 bytes; that count drives every length field below.
                var targetDirBytes = Encoding.Unicode.GetBytes(PathPrepender.NativePrependFilePath(Path.GetFullPath(targetDir)));

                // The substitute name starts at offset 0 of PathBuffer and the print name is
                // empty. Its offset is the substitute name's length plus two. A path encoding
                // longer than PathBuffer makes Array.Copy throw.
                var reparseDataBuffer = new Win32Imports.MOUNT_POINT_DATA_BUFFER
                {
                    ReparseTag = IoReparseTagMountPoint,
                    ReparseDataLength = (ushort)(targetDirBytes.Length + 12),
                    SubstituteNameOffset = 0,
                    SubstituteNameLength = (ushort)targetDirBytes.Length,
                    PrintNameOffset = (ushort)(targetDirBytes.Length + 2),
                    PrintNameLength = 0,
                    PathBuffer = new byte[0x3ff0]
                };
                Array.Copy(targetDirBytes, reparseDataBuffer.PathBuffer, targetDirBytes.Length);

                // Memory is sized for the whole structure, but DeviceIoControl is given only
                // targetDirBytes.Length + 20 bytes, so the header and the used part of the path
                // are sent.
                int inBufferSize = Marshal.SizeOf(reparseDataBuffer);
                IntPtr inBuffer = Marshal.AllocHGlobal(inBufferSize);

                try
                {
                    Marshal.StructureToPtr(reparseDataBuffer, inBuffer, false);

                    int bytesReturned;
                    bool result = Win32Imports.DeviceIoControl(handle.DangerousGetHandle(), FsctlSetReparsePoint,
                        inBuffer, targetDirBytes.Length + 20, IntPtr.Zero, 0, out bytesReturned, IntPtr.Zero);
                    CheckError(result);
                }
                finally
                {
                    // Freed in finally so the unmanaged block is released even when CheckError
                    // throws.
                    Marshal.FreeHGlobal(inBuffer);
                }
            }
        }

        public void DeleteJunction(string junctionPoint)
        {
            // A missing path is a no-op, but a file at that path is refused.
            if (!Directory.Exists(junctionPoint))
            {
                if (File.Exists(junctionPoint))
                    throw new IOException(string.Format("Path: {0} is a file and not a junction", junctionPoint));

                return;
            }

            using (var handle = OpenReparsePoint(junctionPoint, Win32.FileAccess.GenericWrite))
            {
                // Throws rather than returning null on failure, so reading Value here is reached
                // only with data.
                var reparseDataBuffer = InternalGetReparseBuffer(handle);

                // The delete request carries only the existing tag with a zero data length; only
                // the first 8 bytes of the marshalled structure are sent.
                var reparseDataBuffer2 = new Win32Imports.MOUNT_POINT_DATA_BUFFER
                {
                    ReparseTag = reparseDataBuffer.Value.ReparseTag,
                    ReparseDataLength = 0,
                    PathBuffer = new byte[0x3ff0]
                };

                int inBufferSize = Marshal.SizeOf(reparseDataBuffer2);
                IntPtr inBuffer = Marshal.AllocHGlobal(inBufferSize);

                try
                {
                    Marshal.StructureToPtr(reparseDataBuffer2, inBuffer, false);

                    int bytesReturned;
                    bool result = Win32Imports.DeviceIoControl(handle.DangerousGetHandle(),
                        FsctlDeleteReparsePoint, inBuffer, 8, IntPtr.Zero, 0, out bytesReturned, IntPtr.Zero);

                    CheckError(result);
                }
                finally
                {
                    Marshal.FreeHGlobal(inBuffer);
                }

                try
                {
                    // Non-recursive delete of the directory left after its reparse data is
                    // removed; an IOException is wrapped, other exceptions pass through.
                    Directory.Delete(junctionPoint);
                }
                catch (IOException ex)
                {
                    throw new IOException("Unable to delete junction point", ex);
                }
            }
        }

        /// <summary>
        /// Deletes recursively; a missing path is a no-op, and an IOException from the delete is
        /// wrapped.
        /// </summary>
        public void RemoveDir(string path)
        {
            try
            {
                if (DirExists(path))
                {
                    Directory.Delete(path, true);
                }
            }
            catch (IOException ex)
            {
                throw new IOException("Unable to delete dir", ex);
            }
        }

        private bool DirExists(string path)
        {
            try
            {
                // An IOException here is read as the directory not existing.
                return Directory.Exists(path);
            }
            catch (IOException)
            {
                return false;
            }
        }

        private string ValidatePaths(string junctionPoint, string targetDir, bool overwrite)
        {
            targetDir = Path.GetFullPath(targetDir);

            // The target is created when missing, so the junction is never pointed at an absent
            // directory.
            if (!Directory.Exists(targetDir))
            {
                Directory.CreateDirectory(targetDir);
            }

            // An existing junction directory is reused when overwrite is true and refused
            // otherwise; a missing one is created empty.
            if (Directory.Exists(junctionPoint))
            {
                if (!overwrite)
                {
                    throw new IOException(
                        string.Format(
                            "Directory already exists and overwrite parameter is false. Source: {0}, target: {1}",
                            junctionPoint, targetDir));
                }
            }
            else
            {
                Directory.CreateDirectory(junctionPoint);
            }

            return targetDir;
        }

        private Win32Imports.REPARSE_TAG_DATA? InternalGetReparseBuffer(SafeHandle handle)
        {
            // The output block is sized for the full mount-point structure, though only the
            // REPARSE_TAG_DATA view is read back.
            int outBufferSize = Marshal.SizeOf(typeof(Win32Imports.MOUNT_POINT_DATA_BUFFER));
            IntPtr outBuffer = Marshal.AllocHGlobal(outBufferSize);

            try
            {
                int bytesReturned;
                bool result = Win32Imports.DeviceIoControl(handle.DangerousGetHandle(), FsctlGetReparsePoint, IntPtr.Zero,
                    0, outBuffer, outBufferSize, out bytesReturned, IntPtr.Zero);
                CheckError(result);

                return PtrToStructure<Win32Imports.REPARSE_TAG_DATA>(outBuffer);
            }
            finally
            {
                Marshal.FreeHGlobal(outBuffer);
            }
        }

        private SafeFileHandle OpenReparsePoint(string reparsePoint, Win32.FileAccess accessMode)
        {
            var reparsePointBuilder = new StringBuilder(reparsePoint);
            // OpenReparsePoint opens the junction itself rather than its target, and
            // BackupSemantics is needed to open a directory handle.
            IntPtr reparsePointHandle = Win32Imports.CreateFileW(reparsePointBuilder, accessMode,
                Win32.FileShare.Read | Win32.FileShare.Write | Win32.FileShare.Delete,
                IntPtr.Zero, Win32.CreationDisposition.OpenExisting,
                Win32.FileAttributes.OpenReparsePoint | Win32.FileAttributes.BackupSemantics, IntPtr.Zero);

            if (reparsePointHandle == Win32Imports.INVALID_HANDLE_VALUE)
            {
                Win32Error.ThrowProperIo();
            }

            // The SafeFileHandle owns the raw handle, so disposing it in the callers' using blocks
            // closes it.
            return new SafeFileHandle(reparsePointHandle, true);
        }

        private void CheckError(bool result)
        {
            if (!result)
            {
                Win32Error.ThrowProperIo();
            }
        }

        private T PtrToStructure<T>(IntPtr ptr)
        {
            return (T)Marshal.PtrToStructure(ptr, typeof(T));
        }
    }
}
