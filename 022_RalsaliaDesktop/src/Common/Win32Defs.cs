using System;

namespace Ralsalia.Desktop.Common
{
    /// <summary>
    /// Windows API constants, flags and structures that the desktop interfaces pass to and from the
    /// native wrappers, with the values the Windows SDK gives them.
    /// </summary>
    public static class Win32Defs
    {
        /// <summary>
        /// The predefined HKEY_LOCAL_MACHINE root handle (0x80000002, sign-extended on 64 bit).
        /// </summary>
        public static readonly IntPtr HKEY_LOCAL_MACHINE = new IntPtr(unchecked((int)0x80000002u));

        /// <summary>
        /// Registry key access rights (REGSAM).
        /// </summary>
        [Flags]
        public enum RegSAM : uint
        {
            Read = 0x00020019,
        }

        /// <summary>
        /// Options of RegCreateKeyEx and RegOpenKeyEx.
        /// </summary>
        [Flags]
        public enum RegOption : uint
        {
        }

        public enum Win32ErrorCode
        {
            ERROR_FILE_NOT_FOUND = 2,
        }

        [Flags]
        public enum SECURITY_INFORMATION : uint
        {
        }

        [Flags]
        public enum REASON_FLAGS : uint
        {
        }

        [Flags]
        public enum EXECUTION_STATE : uint
        {
        }

        public enum Win32PriorityClass : uint
        {
        }

        public enum FILE_INFORMATION_CLASS
        {
        }

        public enum RpcAuthnLevel
        {
        }

        public enum RpcImpLevel
        {
        }

        [Flags]
        public enum EoAuthnCap
        {
        }

        public enum SERVICE_TYPE : uint
        {
        }

        public enum SERVICE_START : uint
        {
        }

        public enum SERVICE_ERROR : uint
        {
        }

        /// <summary>
        /// One entry of a directory listing (WIN32_FIND_DATA).
        /// </summary>
        public struct FileSystemEntryInfo
        {
        }

        public struct LUID
        {
        }

        public struct TOKEN_PRIVILEGES
        {
        }

        public struct IO_STATUS_BLOCK
        {
        }

        public struct BY_HANDLE_FILE_INFORMATION
        {
        }

        public struct USER_INFO_1
        {
        }

        public struct STARTUPINFO
        {
        }

        public struct PROCESS_INFORMATION
        {
        }

        public struct OSVERSIONINFOEX
        {
        }

        public struct OBJECT_DIRECTORY_INFORMATION
        {
        }
    }
}
