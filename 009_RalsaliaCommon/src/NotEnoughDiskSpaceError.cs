using System;

namespace Ralsalia.Common
{
    /// <summary>
    /// The NotEnoughDiskSpace result, naming the drive that ran short.
    /// </summary>
    [Serializable]
    public class NotEnoughDiskSpaceError : ServerError
    {
        public NotEnoughDiskSpaceError(char driveLetter)
            : base(Code.NotEnoughDiskSpace)
        {
            DriveLetter = driveLetter;
        }

        /// <summary>
        /// For a full disk whose drive is not known.
        /// </summary>
        public NotEnoughDiskSpaceError()
            : base(Code.NotEnoughDiskSpace)
        {
        }

        public char DriveLetter { get; private set; }

        /// <summary>
        /// The bytes that were needed, when known.
        /// </summary>
        public ulong RequiredSize { get; set; }
    }
}
