namespace Ralsalia.Desktop.Service
{
    using System;
    using System.Runtime.InteropServices;

    public class DriverConstants
    {
        /// <summary>
        /// Names of the filter communication ports. The leading backslash is part of each name.
        /// </summary>
        public const string MiniFilterHintPort = @"\MirageHintPort";
        public const string MiniFilterNewHintPort = @"\MirageNewHintPort";
        public const string OpenedHintPort = @"\MirageOpenedHintPort";
        public const string MiniFilterStreamPort = @"\MirageStreamPort";

        /// <summary>
        /// Numeric values must match those the driver writes into MR_HINT_HEADER.hintType.
        /// </summary>
        public enum HintType : uint
        {
            MR_HINT_TYPE_TERMINATOR = 0,
            MR_HINT_TYPE_OPEN = 1,
            MR_HINT_TYPE_CLOSE = 2,
            MR_HINT_TYPE_RENAME = 3,
            MR_HINT_TYPE_LEGACY = 153
        }

        public enum StreamPipeRequestCode
        {
            COMPLETE_REQUEST = 1,
            SET_SERVICE_PID = 2,
            FAIL_REQUEST = 3,
            SWITCH_TO_STREAMING = 4,
            SWITCH_TO_NON_STREAMING = 5,
        }

        /// <summary>
        /// Four bytes for the request code plus one pointer-sized field: 8 bytes in a 32-bit
        /// process and 12 in a 64-bit one.
        /// </summary>
        public static int StreamPipeMessageSize
        {
            get
            {
                return 4 + IntPtr.Size;
            }
        }

        /// <summary>
        /// Request codes for the hint port. Each number must match what the driver expects.
        /// </summary>
        public const int MR_HINT_PIPE_GET_MESSAGES = 1; // Gets hints from the driver
        public const int MR_HINT_PIPE_CHECK_OVERFLOW = 2; // Checks if an overflow occurred
        public const int MR_HINT_PIPE_SET_SERVICE_PID = 3; // Sets the PID of the service
        public const int MR_HINT_PIPE_STOP_COLLECTING = 4; // Stop driver hints
        public const int MR_HINT_PIPE_LOCK_DATA_DIRECTORY = 5; // Locks and captures on a given folder
        public const int MR_HINT_PIPE_UNLOCK_DATA_DIRECTORY = 6; // Unlocks the captures on a folder
        public const int MR_HINT_PIPE_SET_NOTIFIER_PID = 7; // Sets the PID of the notification process, hints from this process are ignored        
        public const int MR_HINT_PIPE_START_COLLECTING = 8; // Start driver hints
        public const int MR_HINT_PIPE_SET_OFFLINE_PASSTHROUGH_PID = 9; // Sets the PID of the offline passthrough process - Used only in offline mode.        
        public const int MR_HINT_PIPE_SET_LSASS_PID = 10; // Sets the PID of the lsass process
        public const int MR_HINT_PIPE_ANNOUNCE_START_SERVICE = 11; // Trigger creation of a new service thread
        public const int MR_HINT_PIPE_SET_AUXILIARY_PID = 12; // Sets the pid of the AuxiliaryServiceManager.exe process.

        /// <summary>
        /// Pack = 1 removes padding, so the header is 4 + 8 + 4 = 16 bytes and matches the driver's
        /// layout byte for byte.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct MR_HINT_HEADER
        {
            public UInt32 hintType;
            public UInt64 indexNumber;
            public UInt32 hintLength;
        }

        // Used when requesting to set the PID of the file I/O service. See MR_HINT_PIPE_SET_SERVICE_PID.
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct MR_HINT_SET_PID
        {
            public Int32 request; // The specific request within the MR_HINT_PIPE_SET_SERVICE_PID.
            public Int32 pid; // The PID of the service - This value must be valid.
        }

        /// <summary>
        /// Marks a PID that has not been set.
        /// </summary>
        public const int INVALID_PROCESS_ID = -1;

        // Overflow constants
        public const int HintPipeOverflowOccurred = 1;
    }
}
