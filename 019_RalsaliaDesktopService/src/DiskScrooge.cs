using Ralsalia.Common.Logger;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Decides whether a drive has room for a given number of bytes while keeping a configured
    /// reserve free.
    /// </summary>
    public class DiskScrooge
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof (DiskScrooge));

        public static bool HaveEnoughDiskSpace(char driveLetter, long requiredSize)
        {
            // long.Parse throws when DiskSizeThreshold is missing or not an integer, so the check
            // fails rather than guessing a reserve.
            long threshold = long.Parse(T.Self.GetConfiguration().GetConfigString("DiskSizeThreshold"));
            long freeBytes = T.Self.GetDriveFreeBytes(driveLetter.ToString());
            // The comparison is strict. For example, required 100 and threshold 50 with 150 free
            // bytes gives false, and with 151 free bytes gives true.
            bool haveEnoughDiskSpace = requiredSize + threshold < freeBytes;

            logger.VerboseFormat("HaveEnoughDiskSpace: {0} (driveLetter {1} requiredSize {2} threshold {3} freeBytes {4})", 
                haveEnoughDiskSpace, driveLetter, requiredSize, threshold, freeBytes);

            if (!haveEnoughDiskSpace)
            {
                logger.InfoFormat("HaveEnoughDiskSpace: Not enough disk space (driveLetter {0} requiredSize {1} threshold {2} freeBytes {3})",
                    driveLetter, requiredSize, threshold, freeBytes);
            }

            return haveEnoughDiskSpace;
        }
    }
}
