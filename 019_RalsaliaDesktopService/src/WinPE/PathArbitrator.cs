using System;
using Ralsalia.Common;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service.WinPE
{
    /// <summary>
    /// Pre-boot folder paths: the pre-boot system runs from its own volume, while the service
    /// works on the desktop's Windows, on c: (see VolumeContractor). A folder is the same folder
    /// on that volume.
    /// </summary>
    public static class PathArbitrator
    {
        public static string GetFolderPath(Environment.SpecialFolder folder)
        {
            return OnFutureOsVolume(Environment.GetFolderPath(folder));
        }

        public static string GetSpecialFolderAsDefaultUser(int nFolder)
        {
            return OnFutureOsVolume(Win32Shell.GetSpecialFolderAsDefaultUser(nFolder));
        }

        /// <summary>
        /// The Windows temp folder of the desktop's Windows.
        /// </summary>
        public static string GetSystemTempPath()
        {
            return PathUtils.FullPath(GetFolderPath(Environment.SpecialFolder.Windows), "Temp") + "\\";
        }

        private static string OnFutureOsVolume(string path)
        {
            return String.IsNullOrEmpty(path) ? path : PathUtils.ChangeVolumeLetter(path, VolumeContractor.FutureOsVolumeLetter);
        }
    }
}
