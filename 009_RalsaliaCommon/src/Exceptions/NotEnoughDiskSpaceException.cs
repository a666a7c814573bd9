/*
 * Reports too little free disk space, carrying the drive letter and the number of bytes needed and
 * appending both to the message.
 */
using System;

namespace Ralsalia.Common.Exceptions
{
    public class NotEnoughDiskSpaceException : Exception
    {
        public char DriveLetter { get; private set; }
        public ulong RequiredSize { get; private set; }

        /// <summary>
        /// Without a drive, 'c' is recorded as the drive and 0 as the required size.
        /// </summary>
        public NotEnoughDiskSpaceException(string message)
            :this(message,'c')
        {
        }

        public NotEnoughDiskSpaceException(string message, char driveLetter)
            : this(message, driveLetter, 0)
        {
            DriveLetter = driveLetter;
        }

        public NotEnoughDiskSpaceException(string message, char driveLetter,ulong requiredSize)
            : base(message)
        {
            DriveLetter = driveLetter;
            RequiredSize = requiredSize;
        }

        /// <summary>
        /// For base message "Copy failed", drive 'd' and 1024 bytes this reads: Copy failed. Drive
        /// 'd' required '1024' free bytes.
        /// </summary>
        public override string Message
        {
            get { return string.Format("{0}. Drive '{1}' required '{2}' free bytes",
                                       base.Message, DriveLetter, RequiredSize); }
        }
    }
}
