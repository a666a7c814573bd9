using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service.WinPE
{
    /// <summary>
    /// Exchanges the drive letters of two volumes (kernel32 volume mount points); when the target
    /// letter is free, the source volume just moves to it.
    /// </summary>
    public class VolumeSwinger
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(VolumeSwinger));
        private const int VolumeNameLength = 50;

        private readonly IWin32FileSystem win32FileSystem;

        public VolumeSwinger(IWin32FileSystem win32FileSystem)
        {
            this.win32FileSystem = win32FileSystem;
        }

        /// <summary>
        /// Returns false, leaving the letters as they were where it can, when a step fails.
        /// </summary>
        public bool SwapVolumeMounts(char sourceLetter, char targetLetter)
        {
            string source = MountPoint(sourceLetter);
            string target = MountPoint(targetLetter);
            string sourceVolume = VolumeName(source);
            if (sourceVolume == null)
            {
                logger.WarnFormat("No volume is mounted at {0}", source);
                return false;
            }
            string targetVolume = VolumeName(target);
            try
            {
                Check(DeleteVolumeMountPoint(source), source);
                if (targetVolume != null)
                {
                    Check(DeleteVolumeMountPoint(target), target);
                }
                Check(SetVolumeMountPoint(target, sourceVolume), target);
                if (targetVolume != null)
                {
                    Check(SetVolumeMountPoint(source, targetVolume), source);
                }
                logger.InfoFormat("Volume {0} moved from {1} to {2}", sourceVolume, source, target);
                return true;
            }
            catch (Win32Exception e)
            {
                logger.WarnFormat("Swapping {0} and {1} failed: {2}", source, target, e.Message);
                return false;
            }
        }

        private static string MountPoint(char letter)
        {
            return Char.ToUpperInvariant(letter) + ":\\";
        }

        private static string VolumeName(string mountPoint)
        {
            var name = new StringBuilder(VolumeNameLength);
            return GetVolumeNameForVolumeMountPoint(mountPoint, name, VolumeNameLength) ? name.ToString() : null;
        }

        private static void Check(bool succeeded, string mountPoint)
        {
            if (!succeeded)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), mountPoint);
            }
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeNameForVolumeMountPoint(string mountPoint, StringBuilder volumeName, int length);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool DeleteVolumeMountPoint(string mountPoint);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetVolumeMountPoint(string mountPoint, string volumeName);
    }
}
