namespace Ralsalia.Web.CvdExplorer.ViewModels
{
    using System.Collections.Generic;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.Common;

    /// <summary>
    /// View model for one folder of a CVD or of one of its archives. Path is the folder in URL form
    /// (see PathUtils.FilePathToURL), empty at the root; PathElements are its crumbs, root first.
    /// A null ArchiveVersion means the CVD's current content.
    /// </summary>
    public class CvdPresentationModel : SiteMasterModel
    {
        public CvdPresentationModel(bool adminMode, string userName) : base(adminMode, userName)
        {
        }

        public PvdId CvdId { get; set; }

        public string CvdName { get; set; }

        public ImageVersion ArchiveVersion { get; set; }

        public string Path { get; set; }

        public IList<DirectoryNameAndURL> PathElements { get; set; }

        public DirectoryContents DirectoryContents { get; set; }

        public bool HasMoreCvds { get; set; }

        public string ContentTime { get; set; }

        public string TimeZone { get; set; }
    }
}
