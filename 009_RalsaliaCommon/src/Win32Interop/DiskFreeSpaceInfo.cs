/*
 * Holds one disk-space reading as three byte counts plus a flag, formats the counts for logging,
 * and derives a used-space percentage from them.
 */
using System;

namespace Ralsalia.Common.Win32Interop
{
    [Serializable]
    public class DiskFreeSpaceInfo
    {
        private const Int32 HundredPercent = 100;

        public Boolean ReadResults
        {
            get;
            set;
        }

        public UInt64 FreeBytesAvailable
        {
            get;
            set;
        }

        public UInt64 TotalNumberOfBytes
        {
            get;
            set;
        }

        public UInt64 TotalNumberOfFreeBytes
        {
            get;
            set;
        }

        public DiskFreeSpaceInfo(Boolean readResults, UInt64 freeBytesAvailable, UInt64 totalNumberOfBytes, UInt64 totalNumberOfFreeBytes)
        {
            ReadResults = readResults;
            FreeBytesAvailable = freeBytesAvailable;
            TotalNumberOfBytes = totalNumberOfBytes;
            TotalNumberOfFreeBytes = totalNumberOfFreeBytes;
        }

        public override String ToString()
        {
            return String.Format("[Total: {0} bytes, Free: {1} bytes, Available: {2} bytes]",
                                 TotalNumberOfBytes, TotalNumberOfFreeBytes, FreeBytesAvailable);
        }

        /// <summary>
        /// Uses unsigned integer arithmetic that truncates before subtracting, and uses
        /// FreeBytesAvailable rather than TotalNumberOfFreeBytes. For example, free 250 and total
        /// 1000 give 100*250/1000 = 25, so the result is 75. A zero total throws
        /// DivideByZeroException.
        /// </summary>
        public Single GetUsagePresentage()
        {
            return (Single)(HundredPercent - (HundredPercent * FreeBytesAvailable / TotalNumberOfBytes));
        }
    }
}
