using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;

namespace Ralsalia.Server.Common.BackRunner.Scanners
{
    /// <summary>
    /// Copies the files a manifest lists, from where they are read (a CVD or a layer, through its
    /// dedup index) to a file system, each to its manifest path with its metadata, as a scan goes
    /// over the manifest (entries it deletes bring nothing). When the scan ends, the manifest is
    /// written beside the files as "manifest".
    /// </summary>
    public class ManifestCopier : IScanEventHandler, IScanLister, ICopyScanner
    {
        private readonly IManifest manifest;
        private readonly ICombinedFileOpener source;
        private readonly IFileSystem target;

        public ManifestCopier(IManifest manifest, ICombinedFileOpener source, IFileSystem target)
        {
            this.manifest = manifest;
            this.source = source;
            this.target = target;
        }

        public IEnumerable<FileEntryInfo> EnumerateEntries(string path)
        {
            IEnumerable<ManifestNode> nodes = path.Length == 0 ? manifest.Volumes : manifest.GetNode(path).Entries;
            return nodes.Where(n => n.Operation != ManifestOperation.Delete).Select(n => n.Type == EntryType.File
                ? FileEntryInfo.FileInfo(n.Name, ((FileEntry)n).Size, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue)
                : FileEntryInfo.DirInfo(n.Name, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue));
        }

        public void OnScanStart()
        {
        }

        public void OnScanDirStart(string path, FileEntryInfo fileEntryInfo)
        {
            target.CreateDirectory(FileProperties.DiskOnly(manifest.GetNode(path).Path));
        }

        public void OnScanDirFinish(string path)
        {
        }

        public void OnScanFile(string path, FileEntryInfo fileEntryInfo, IQueueStatus queueStatus)
        {
            var node = (FileEntry)manifest.GetNode(path);
            using (IFileStream input = source.OpenDataAccessStream(node.ToFileProperties()))
            {
                if (input == null)
                {
                    throw new FileNotFoundException("The data of a manifest entry is missing", node.Path);
                }
                using (IFileStream output = target.CreateFile(node.ToFileProperties()))
                {
                    DataUtils.CopyContent(input, output);
                }
            }
            MetaData metaData = source.GetMetaData(node.ToMetaFileProperties());
            if (metaData != null)
            {
                target.SetMetadata(node.ToFileProperties(), metaData);
            }
        }

        public void OnScanEnd()
        {
            ManifestUtils.WriteManifest(manifest, target, "manifest");
        }
    }
}
