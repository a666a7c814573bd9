/*
 * Maps native Win32 error codes to .NET exceptions. Win32Error holds named error-code constants,
 * turns a code into an HRESULT, looks up the system message for a code, and throws an exception
 * whose type is picked from the code. The parameterless ThrowProperIo reads the thread's last
 * Win32 error and hands it to the overload that does the mapping. The two small IOException
 * subclasses at the end let lock-violation and file-exists failures be caught on their own.
 */
using System;
using Ralsalia.Common.Logger;

namespace Ralsalia.Common.Win32Interop
{
    using System.ComponentModel;
    using System.IO;
    using System.Runtime.InteropServices;
    using Exceptions;

    public static class Win32Error
    {
        /// <summary>
        /// Used only in ThrowProperIo, to log the codes that map to the remote-storage exception.
        /// </summary>
        private static readonly ILogger logger = LogFactory.GetLogger(typeof (Win32Error));

        public const int Success = 0;
        public const int FileNotFound = 0x2;
        public const int PathNotFound = 0x3;
        public const int AccessDenied = 0x5;
        public const int InvalidHandle = 0x6;
        public const int InvalidDrive = 0xF;
        public const int NoMoreFiles = 0x12;
        public const int DeviceNotReady = 0x15;
        public const int SharingViolation = 0x20;
        public const int LockViolation = 0x21;
        public const int HandleEof = 0x26;
        public const int NotSupported = 0x32;
        public const int NetworkPathNotFound = 0x35;
        public const int NetworkResourceNoLongerExists = 0x37;
        public const int ServerCannotPerformRequestedOperation = 0x3A;
        public const int UnexpectedNetworkError = 0x3B;
        public const int NetworkNameNoLongerAvailable = 0x40;
        public const int NetworkNameAccessDenied = 0x41;
        public const int BadNetworkName = 0x43;
        public const int FileExists = 0x50;
        public const int InvalidParameter = 0x57;
        public const int DiskFull = 0x70;
        public const int SemaphoreTimeout = 0x79;
        public const int AlreadyExists = 0xB7;
        public const int FilenameExceedRange = 0xCE;
        public const int WaitTimeout = 0x102;
        public const int OperationAborted = 0x3E3;
        public const int IoPending = 0x3E5;
        public const int ErrorPerformingInpageOperation = 0x3E7;
        public const int ErrorNoSuchUser = 0x525;
        public const int ErrorNoDomain = 0x54B;
        /// <summary>
        /// HRESULT with the severity bit and the Win32 facility set; the low 16 bits are left for
        /// the error code.
        /// </summary>
        private const uint Win32HResult = 0x80070000;

        /// <summary>
        /// A value whose high bit is already set counts as an HRESULT and is returned as is. Any
        /// other value keeps only its low 16 bits, ORed into 0x80070000. For example, AccessDenied
        /// 5 becomes 0x80070005, and 0x12345 becomes 0x80072345 because its upper bits are dropped.
        /// </summary>
        public static int ConvertWin32ErrorToHResult(int errorCode)
        {
            uint uErrorCode = (uint) errorCode;

            if ((uErrorCode & 0x80000000) != 0)
                return errorCode;

            return (int) (((uErrorCode) & 0x0000FFFF) | Win32HResult);
        }

        public static string GetErrorString(int errorCode)
        {
            // Win32Exception formats the system message text for the given code.
            return new Win32Exception(errorCode).Message;
        }

        // Throws an appropriate IO exception for the last Win32 error
        public static void ThrowProperIo()
        {
            // The last Win32 error is per thread and is overwritten by later interop calls, so
            // this must run straight after the failing call.
            ThrowProperIo(Marshal.GetLastWin32Error());
        }

        // Throws an appropriate IO exception for the given error code
        public static void ThrowProperIo(int errorCode)
        {
            // The decimal code is added in parentheses after the system text, so SharingViolation
            // 0x20 ends in "(32)".
            string errorMessage = GetErrorString(errorCode) + "(" + errorCode + ")";
            Exception e;
            switch (errorCode)
            {
                case Win32Error.FileNotFound:
                    e = new FileNotFoundException(errorMessage);
                    break;
                case Win32Error.PathNotFound:
                    e = new DirectoryNotFoundException(errorMessage);
                    break;
                case Win32Error.AccessDenied:
                    e = new UnauthorizedAccessException(errorMessage);
                    break;
                case Win32Error.InvalidHandle:
                    e = new InvalidHandleException(errorMessage);
                    break;
                case Win32Error.InvalidDrive:
                    e = new DriveNotFoundException(errorMessage);
                    break;
                // Device, network, parameter, semaphore-timeout and in-page errors are all treated
                // as storage that is briefly out of reach. They are logged at debug level and
                // share one exception type.
                case Win32Error.DeviceNotReady: // fallthrough
                case Win32Error.NetworkPathNotFound: // fallthrough
                case Win32Error.NetworkResourceNoLongerExists: // fallthrough
                case Win32Error.UnexpectedNetworkError: // fallthrough
                case Win32Error.NetworkNameNoLongerAvailable: // fallthrough
                case Win32Error.NetworkNameAccessDenied: // fallthrough
                case Win32Error.BadNetworkName: // fallthrough
                case Win32Error.InvalidParameter:
                case Win32Error.SemaphoreTimeout:
                case Win32Error.ErrorPerformingInpageOperation:
                    logger.DebugFormat("IO operation failure: {0}, retrying to connect", errorMessage);
                    e = new RemoteStorageTemporarilyNotAvailableException(errorMessage);
                    break;
                case Win32Error.LockViolation:
                    e = new LockViolationException(errorMessage);
                    break;
                case Win32Error.SharingViolation:
                    e = new SharingViolationException(errorMessage);
                    break;
                case Win32Error.DiskFull:
                    e = new NotEnoughDiskSpaceException(errorMessage);
                    break;
                case Win32Error.FilenameExceedRange:
                    e = new PathTooLongException(errorMessage);
                    break;
                case Win32Error.OperationAborted:
                    e = new OperationCanceledException(errorMessage);
                    break;
                case Win32Error.FileExists:
                    e = new FileExistsException(errorMessage);
                    break;
                default:
                    // Only this branch passes an HRESULT, built by ConvertWin32ErrorToHResult, so
                    // NoMoreFiles 0x12 gives 0x80070012.
                    e = new IOException(errorMessage, ConvertWin32ErrorToHResult(errorCode));
                    break;
            }
            // Stores the raw Win32 code in Data whatever exception type was chosen, so handlers
            // can still read the exact native error.
            e.Data["ioErrorCode"] = errorCode;
            throw e;
        }
    }

    /// <summary>
    /// Thrown by ThrowProperIo for LockViolation (0x21) and kept apart from the type used for
    /// SharingViolation.
    /// </summary>
    public class LockViolationException : IOException
    {
        public LockViolationException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Thrown by ThrowProperIo for FileExists (0x50). It carries only the message, so the code is
    /// read from Data.
    /// </summary>
    public class FileExistsException : IOException
    {
        public FileExistsException(string message)
            : base(message)
        {
        }
    }
}
