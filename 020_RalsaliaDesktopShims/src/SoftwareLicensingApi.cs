/*
 * Wraps the software-licensing migration calls in SPPC.DLL, so a licensing blob can be written to
 * a file and later deposited from it. GatherSppMigrationBlob creates or overwrites the target file
 * and lets SLGatherMigrationBlob write through its handle. DepositSppMigrationBlob opens an
 * existing blob file for reading and passes its handle to SLDepositMigrationBlob. Both get the
 * handle through the Win32 file-system object, release it when the using block ends, and raise a
 * Win32Exception for any nonzero return code.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Ralsalia.Desktop.Common;


namespace Ralsalia.Desktop.Shims
{
    public class SoftwareLicensingApi
    {
        // http://msdn.microsoft.com/en-us/library/windows/desktop/ff565792(v=vs.85).aspx
        [DllImport("SPPC.DLL", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern UInt32 SLGatherMigrationBlob(Boolean bMigratableOnly, IntPtr pwszEncryptorUri, IntPtr hFile);
        
        // http://msdn.microsoft.com/en-us/library/windows/desktop/ff565793(v=vs.85).aspx
        [DllImport("SPPC.DLL", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern UInt32 SLDepositMigrationBlob(IntPtr hFile);

        private const UInt32 ERROR_SUCCESS = 0x00000000;
        private const UInt32 FILE_GENERIC_READ = 0x00120089;
        private const UInt32 FILE_GENERIC_WRITE = 0x00120116;

        public static void GatherSppMigrationBlob(String targetPath)
        {
            using (var hFile = CreateFile(targetPath))
            {
                var wszEncryptor = IntPtr.Zero;
                // Passes a zero pointer for the encryptor URI and true for bMigratableOnly, so
                // only migratable data is requested.
                var result = SLGatherMigrationBlob(true, wszEncryptor, hFile.DangerousGetHandle());
                if (result != ERROR_SUCCESS)
                {
                    // Casts the unsigned failure code to Int32 so that Win32Exception can carry
                    // it, and the using block still releases the file handle.
                    throw new Win32Exception((Int32) result);
                }
            }
        }
        
        public static void DepositSppMigrationBlob(String blobPath)
        {
            using (var hFile = OpenFile(blobPath))
            {
                var result = SLDepositMigrationBlob(hFile.DangerousGetHandle());
                if (result != ERROR_SUCCESS)
                {
                     throw new Win32Exception((Int32) result);
                }
            }
        }

        /// <summary>
        /// Opens for write with no sharing and create-always mode, so an existing file at
        /// targetPath is replaced, and other opens of the file fail while the blob is written.
        /// </summary>
        private static SafeFileHandle CreateFile(String targetPath)
        {
            var FSA = T.Self.GetWin32FileSystem();
            var dwDesiredAccess  = FILE_GENERIC_WRITE;
            var dwShareMode      = (UInt32) 0 /* None */;
            var pSecurityAttrs   = IntPtr.Zero;
            var dwCreationMode   = (UInt32) 2 /* Always / CREATE_ALWAYS */;
            var dwAttrsAndFlags  = (UInt32) 128 /* Normal / FILE_ATTRIBUTE_NORMAL */;
            var hFile = FSA.CreateFile(targetPath, dwDesiredAccess, dwShareMode, pSecurityAttrs, dwCreationMode, dwAttrsAndFlags);
            return hFile;
        }

        /// <summary>
        /// Opens for read, lets other readers share the file, and uses open-existing mode, so a
        /// missing blobPath is not created.
        /// </summary>
        private static SafeFileHandle OpenFile(String blobPath)
        {
            var FSA = T.Self.GetWin32FileSystem();
            var dwDesiredAccess = FILE_GENERIC_READ;
            var dwShareMode     = (UInt32) 1 /* Read / FILE_SHARE_READ */;
            var pSecurityAttrs  = IntPtr.Zero;
            var dwCreationMode  = (UInt32) 3 /* Open / OPEN_EXISTING */;
            var dwAttrsAndFlags = (UInt32) 0 /* None */;
            var hFile = FSA.CreateFile(blobPath, dwDesiredAccess, dwShareMode, pSecurityAttrs, dwCreationMode, dwAttrsAndFlags);
            return hFile;
        }
    }
}
