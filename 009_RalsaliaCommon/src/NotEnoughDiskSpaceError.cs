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

        public char DriveLetter { get; private set; }
    }
}
