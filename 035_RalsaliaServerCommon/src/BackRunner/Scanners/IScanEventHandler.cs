using Ralsalia.Common;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Server.Common.BackRunner.Scanners
{
    /// <summary>
    /// What a scan does with the entries it goes over. Paths are relative to the scanned root.
    /// </summary>
    public interface IScanEventHandler
    {
        void OnScanStart();

        void OnScanDirStart(string path, FileEntryInfo fileEntryInfo);

        void OnScanDirFinish(string path);

        void OnScanFile(string path, FileEntryInfo fileEntryInfo, IQueueStatus queueStatus);

        void OnScanEnd();
    }
}
