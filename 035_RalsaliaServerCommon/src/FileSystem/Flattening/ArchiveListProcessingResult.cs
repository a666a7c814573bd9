/*
 * Output of ArchiveManager's pruning pass: the archives chosen for removal, in the order they were
 * chosen.
 */
using System.Collections.Generic;

namespace Ralsalia.Server.Common.FileSystem.Flattening
{
    public class ArchiveListProcessingResult
    {
        public ArchiveListProcessingResult()
        {
            ArchivesToRemove = new List<ArchiveLocationInfo>();
        }

        public IList<ArchiveLocationInfo> ArchivesToRemove { get; private set; }
    }
}
