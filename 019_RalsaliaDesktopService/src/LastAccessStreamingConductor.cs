/*
 * Ranks files for streaming by whether their path appears in a stored access list. The list is
 * fetched once, at construction, as the fileAccessList.xml object from the container's Gofer and
 * kept as a lowercase set. Each file entry then gets priority 1 if it is listed and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Service
{
    public class LastAccessStreamingConductor : IStreamingConductor
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof (LastAccessStreamingConductor));
        private HashSet<string> fileList = new HashSet<string>();
        private IContainer container = T.Self.GetContainer();

        public LastAccessStreamingConductor()
        {
            FileAccessList accessList = GetFileAccessList();
            if (accessList == null)
            {
                logger.DebugFormat("No file access list");
                // With no list the set stays empty, so GetFilePriority returns 0 for every file.
                return;
            }
            PopulateFileList(accessList.Items);
        }

        private FileAccessList GetFileAccessList()
        {
            IGofer gofer = container.Gofer;
            return gofer.GetCvdObject<FileAccessList>("fileAccessList.xml");
        }

        private void PopulateFileList(IEnumerable<string> items)
        {
            foreach (string item in items)
            {
                fileList.Add(item.ToLowerInvariant());
            }
        }

        public uint GetFilePriority(FileEntry fileEntry)
        {
            // Both sides are lowercased, so a path like C:\App\A.dll matches an access list entry
            // of c:\app\a.dll.
            if (fileList.Contains(fileEntry.Path.ToLowerInvariant()))
            {
                return 1u;
            }
            return 0u;
        }
    }
}
