/*
 * Creates c:\pagefile.sys through the WinPE API, sized in MB to match the physical memory that
 * WMI's Win32_ComputerSystem reports. If the memory size cannot be obtained, the size falls back
 * to 2048 MB. Go logs and returns false when the API returns non-zero or anything throws.
 */
using System;
using System.Management;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service.WinPE
{
    public class MemoryMason
    {
        private readonly IWinPeApi winPeApi = T.Self.GetWinPeApi();
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(MemoryMason));
        private const string WmiQueryPhysicalMemory = @"SELECT TotalPhysicalMemory FROM Win32_ComputerSystem";
        private const int DefaultPagefileSizeInMb = 2048;
        private const long InvalidPhysicalMemorySize = -1;

        public bool Go()
        {
            try
            {
                int pagefileSizeInMb = GetDesiredPagefileSizeInMb();
                string newPagefilePath = PathUtils.FullPath("c:\\", "pagefile.sys");
                logger.TraceFormat("New pagefile: path <{0}>, size in MB {1}", newPagefilePath, pagefileSizeInMb);
                int result = winPeApi.CreatePageFile(newPagefilePath, pagefileSizeInMb);
                if (!HasApiSucceeded(result))
                {
                    logger.WarnFormat("Create page file failed with result {0}", result);
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                logger.WarnFormat("Could not create page file, error: {0}", e.Message);
                return false;
            }
        }

        private int GetDesiredPagefileSizeInMb()
        {
            try
            {
                return UnsafeGetDesiredPagefileSizeInMb();
            }
            catch (Exception e)
            {
                logger.WarnFormat("Could not calculate pagefile size in MB - using default {0}, error: {1}", DefaultPagefileSizeInMb, e.Message);
                return DefaultPagefileSizeInMb;
            }
        }

        private int UnsafeGetDesiredPagefileSizeInMb()
        {
            var physicalMemorySize = GetPhysicalMemorySize();
            return PhysicalMemoryInMb(physicalMemorySize);
        }

        private static bool HasApiSucceeded(int apiResult)
        {
            return apiResult == 0;
        }

        /// <summary>
        /// Integer division truncates: 8589934592 bytes gives 8192 MB, and 1610612735 bytes gives
        /// 1535 MB.
        /// </summary>
        private int PhysicalMemoryInMb(long physicalMemorySize)
        {
            return (int)(physicalMemorySize / 1024 / 1024);
        }

        private static long GetPhysicalMemorySize()
        {
            var scope = T.Self.CreateManagementScope();
            var objSearcher = T.Self.ExecuteWMIQuery(scope, WmiQueryPhysicalMemory);
            var returnPhysicalMemory = InvalidPhysicalMemorySize;
            bool foundPhysicalMemory = false;
            // Only the first result is used; the loop still runs through the rest so that each
            // returned object is disposed.
            foreach (var queryObj in objSearcher)
            {
                using (queryObj)
                {
                    if (foundPhysicalMemory)
                    {
                        continue;
                    }
                    // The value is read as text and parsed to a 64-bit number. A parse failure
                    // throws, and GetDesiredPagefileSizeInMb falls back to the default.
                    returnPhysicalMemory = Int64.Parse(queryObj.GetPropertyValue("TotalPhysicalMemory").ToString());
                    foundPhysicalMemory = true;
                }
            }
            if (foundPhysicalMemory)
            {
                return returnPhysicalMemory;
            }
            // An empty result also ends in the 2048 MB default through GetDesiredPagefileSizeInMb,
            // so InvalidPhysicalMemorySize is never returned.
            throw new Exception("Wmi call did not return physical memory, throwing");
        }
    }
}
