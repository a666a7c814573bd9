/*
 * Turns each incoming path into a full path with the Win32 GetFullPathNameW call, then reads or
 * writes file attributes or switches compression on a file. A bare drive such as "D:" is handled
 * apart from ordinary paths: it skips normalization, gets a trailing separator, and reports zero
 * attributes with an empty signature. Compression is set by opening the file exclusively for
 * read/write and sending FSCTL_SET_COMPRESSION through DeviceIoControl. That call's Win32 error
 * code is returned rather than thrown.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using Microsoft.Win32.SafeHandles;
using Ralsalia.Common.Logger;
using SysPath = System.IO.Path;

namespace Ralsalia.Common.FileSystem
{
    public class NasFileSystem : NativeFileSystem
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof (NasFileSystem));

        /// <summary>
        /// The format is sent as a 2-byte short, which matches the input size of 2 passed in
        /// SetCompressionByHandle.
        /// </summary>
        private const int FSCTL_SET_COMPRESSION = 0x9C040;
        private const short COMPRESSION_FORMAT_NONE = 0;
        private const short COMPRESSION_FORMAT_DEFAULT = 1;

        /// <summary>
        /// Evaluates to 2; IsVolume treats only two-character strings as drive names.
        /// </summary>
        private static readonly int DriveStringLength = "C:".Length;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        internal static extern uint GetFullPathNameW([MarshalAs(UnmanagedType.LPTStr)]string lpFileName, uint nBufferLength, StringBuilder lpBuffer, StringBuilder lpFilePart);

        [DllImport("kernel32.dll", EntryPoint = "DeviceIoControl", SetLastError = true)]
        static extern int DeviceIoControl(SafeFileHandle hDevice, int dwIoControlCode,
            ref short lpInBuffer, int nInBufferSize,
            IntPtr lpOutBuffer, int nOutBufferSize,
            ref int lpBytesReturned, IntPtr lpOverlapped);



        public NasFileSystem(IIoThreadPool threadPool) : base(threadPool)
        {
        }

        /// <summary>
        /// For a volume nothing is written, which matches GetMetadata reporting volumes with zero
        /// attributes.
        /// </summary>
        public override void SetMetadata(FileProperties properties, MetaData metaData)
        {
            var path = NormalizePath(properties.path);
            if (!metaData.IsVolume)
            {
                SetFileAttributes(path, metaData.Attributes);
            }
        }

        public void SetAttributes(string path, FileAttributes attributes)
        {
            var actualPath = NormalizePath(path);
            SetFileAttributes(actualPath, attributes);
        }

        /// <summary>
        /// Returns 0 on success or the Win32 error code from DeviceIoControl. A failure to open the
        /// file surfaces as an exception instead, tagged with the caller's original path in
        /// Data["path"].
        /// </summary>
        public int SetCompressionBit(string path, bool toCompress)
        {
            var actualPath = NormalizePath(path);
            try
            {
                var handle = NativeOpenFile(actualPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None, FileStreamFlags.None);
                try
                {
                    if (handle == IntPtr.Zero)
                    {
                        throw new FileNotFoundException();
                    }
                    // The SafeFileHandle does not own the handle (ownsHandle is false), so only
                    // the finally block below closes it.
                    return SetCompressionByHandle(new SafeFileHandle(handle, false), toCompress);

                }
                finally
                {
                    win32.CloseHandle(handle);
                }
            }
            catch (Exception e)
            {
                e.Data[@"path"] = path;
                throw;
            }
        }

        public override MetaData GetMetadata(FileProperties properties)
        {
            var isVolume = IsVolume(properties.path);
            // GetFullPathNameW would resolve a bare "D:" to the current directory on that drive,
            // so a volume keeps its text and becomes "D:\".
            var path = isVolume ? properties.path : NormalizePath(properties.path);

            if (isVolume)
            {
                path += SysPath.DirectorySeparatorChar;
            }

            var attrs = isVolume ? 0 : GetFileAttributes(path);
            var sig = new byte[0];

            return new MetaData(attrs, sig, isVolume);
        }

        public FileAttributes GeAttributes(string path)
        {
            var actualPath = NormalizePath(path);
            return GetFileAttributes(actualPath);
        }

        private static bool IsVolume(string path)
        {
            // Example: "D:" is a volume, while "D:\" (length 3) and "ab" (no colon) are not. The
            // length test runs first, so path[1] is always in range.
            return path.Length == DriveStringLength && path[1] == ':';
        }

        /// <summary>
        /// The first call, with a zero buffer, returns the size needed including the terminating
        /// null; the second returns the written length without it. Example: "a.txt" under "C:\d"
        /// gives 11, then 10. A second result not below the capacity means the buffer was too
        /// small, and an IOException is raised.
        /// </summary>
        private static string NormalizePath(string path)
        {
            // 1)Get required buffer size
            var size = GetFullPathNameW(path, 0, null, null);

            // 2) Allocate buffer
            var sb = new StringBuilder((int)size);

            // 3) Get normalized path
            size = GetFullPathNameW(path, size, sb, null);

            // 4) Sanity check
            if (size >= sb.Capacity)
            {
                throw new IOException("Failed getting normalizing path.");
            }

            return sb.ToString();
        }

        private static int SetCompressionByHandle(SafeFileHandle handle, bool toCompress)
        {
            int dummy = 0;
            var compressValue = toCompress ? COMPRESSION_FORMAT_DEFAULT : COMPRESSION_FORMAT_NONE;
            
            // The input is the 2-byte format value; there is no output buffer, so dummy only
            // receives a byte count.
            var result = DeviceIoControl(handle, FSCTL_SET_COMPRESSION, ref compressValue, 2, IntPtr.Zero, 0, ref dummy, IntPtr.Zero);
            // On failure the caller gets the thread's last Win32 error code; on success it gets 0.
            var le = Marshal.GetLastWin32Error();
            return result != 0 ? 0 : le;
        }
    }
}
