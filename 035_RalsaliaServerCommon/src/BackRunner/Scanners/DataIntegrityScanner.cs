using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;

namespace Ralsalia.Server.Common.BackRunner.Scanners
{
    /// <summary>
    /// Scans the files a manifest (a delta between two versions of a CVD) brings, and checks that
    /// the data of each exists. Deleted entries bring nothing and are passed over. At the end the
    /// callback learns whether every file's data was there.
    /// </summary>
    public class DataIntegrityScanner : IScanEventHandler, IScanLister
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(DataIntegrityScanner));

        private readonly IManifest manifest;
        private readonly DataExistenceChecker existenceChecker;
        private readonly Action<bool> onScanComplete;
        private bool integral = true;

        public DataIntegrityScanner(IManifest manifest, DataExistenceChecker existenceChecker, Action<bool> onScanComplete)
        {
            this.manifest = manifest;
            this.existenceChecker = existenceChecker;
            this.onScanComplete = onScanComplete;
        }

        /// <summary>
        /// The root lists the manifest's volumes.
        /// </summary>
        public IEnumerable<FileEntryInfo> EnumerateEntries(string path)
        {
            IEnumerable<ManifestNode> nodes = path.Length == 0 ? manifest.Volumes : manifest.GetNode(path).Entries;
            return nodes.Where(n => n.Operation != ManifestOperation.Delete).Select(n => n.Type == EntryType.File
                ? FileEntryInfo.FileInfo(n.Name, ((FileEntry)n).Size, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue)
                : FileEntryInfo.DirInfo(n.Name, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue));
        }

        public void OnScanStart()
        {
            integral = true;
        }

        public void OnScanDirStart(string path, FileEntryInfo fileEntryInfo)
        {
        }

        public void OnScanDirFinish(string path)
        {
        }

        public void OnScanFile(string path, FileEntryInfo fileEntryInfo, IQueueStatus queueStatus)
        {
            if (!existenceChecker.DataExists((FileEntry)manifest.GetNode(path)))
            {
                logger.WarnFormat("The data of {0} is missing", path);
                integral = false;
            }
        }

        public void OnScanEnd()
        {
            onScanComplete(integral);
        }
    }
}
