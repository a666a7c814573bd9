using System;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service.WinPE
{
    /// <summary>
    /// Gives the volume that holds (or will hold) the desktop's Windows the letter that Windows
    /// will have, c:, as the pre-boot service expects it.
    /// </summary>
    public class VolumeContractor
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(VolumeContractor));
        public const char FutureOsVolumeLetter = 'c';

        private readonly IWin32FileSystem win32FileSystem;

        public VolumeContractor(IWin32FileSystem win32FileSystem)
        {
            this.win32FileSystem = win32FileSystem;
        }

        /// <summary>
        /// False when no volume is found for Windows or the letters can't be exchanged.
        /// </summary>
        public bool AssignLetterToFutureOsVolume()
        {
            string volume = T.Self.RecommendVolumeForFutureOs(win32FileSystem);
            if (String.IsNullOrEmpty(volume))
            {
                return false;
            }
            char letter = Char.ToLowerInvariant(volume[0]);
            logger.InfoFormat("Volume for Windows is {0}", volume);
            return letter == FutureOsVolumeLetter || T.Self.SwapVolumeLetters(letter, FutureOsVolumeLetter);
        }
    }
}
