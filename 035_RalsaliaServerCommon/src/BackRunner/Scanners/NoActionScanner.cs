using Ralsalia.Common;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Server.Common.BackRunner.Scanners
{
    /// <summary>
    /// An event handler that does nothing, for scans that only count.
    /// </summary>
    public class NoActionScanner : IScanEventHandler
    {
        public void OnScanStart()
        {
        }

        public void OnScanDirStart(string path, FileEntryInfo fileEntryInfo)
        {
        }

        public void OnScanDirFinish(string path)
        {
        }

        public void OnScanFile(string path, FileEntryInfo fileEntryInfo, IQueueStatus queueStatus)
        {
        }

        public void OnScanEnd()
        {
        }
    }
}
