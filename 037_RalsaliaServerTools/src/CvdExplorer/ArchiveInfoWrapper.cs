using Ralsalia.Server.Common;

namespace Ralsalia.Server.Tools.CvdExplorer
{
    /// <summary>
    /// An item of the archive box: one archive of the CVD, or with no archive the CVD as it is
    /// now.
    /// </summary>
    public class ArchiveInfoWrapper
    {
        public ArchiveInfoWrapper(ArchiveInfo archiveInfo)
        {
            ArchiveInfo = archiveInfo;
        }

        public ArchiveInfo ArchiveInfo { get; private set; }

        public override string ToString()
        {
            return ArchiveInfo == null ? "Current" : "v" + ArchiveInfo.Version + " " + ArchiveInfo.ArchiveTime;
        }
    }
}
