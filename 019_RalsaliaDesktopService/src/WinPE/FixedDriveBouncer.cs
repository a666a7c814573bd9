using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service.WinPE
{
    public class FixedDriveBouncer
    {
        /// <summary>
        /// Specifies whether to collect from a fixed drive; a drive smaller than the configured minimum size is skipped.
        /// </summary>
        public static bool ShouldCollectDrive(IDriveInfo info)
        {
            // Megabytes become bytes through double, so a large setting cannot overflow int: 500
            // gives 524,288,000.
            var minDriveSizeInBytes = (long)(T.Self.GetConfiguration().GetConfigInt("censusMinimumFixedDriveSizeInMB") * (1024.0 * 1024));
            return IsDriveLargeEnough(info, minDriveSizeInBytes);
        }

        private static bool IsDriveLargeEnough(IDriveInfo info, long minDriveSizeInBytes)
        {
            return info.TotalSize >= minDriveSizeInBytes;
        }
    }
}
