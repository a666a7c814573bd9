/*
 * Carries one CvdId and CvdName, a TimeZone and a list of archives for a view, with nothing here
 * filling or checking them.
 */
namespace Ralsalia.Web.CvdExplorer.ViewModels
{
    using System.Collections.Generic;
    using Ralsalia.Common.SerializedObjects;

    public class CvdArchiveListPresentationModel : SiteMasterModel
    {
        /// <summary>
        /// Only forwards adminMode and userName to SiteMasterModel, so Archives stays null until a
        /// caller sets it.
        /// </summary>
        public CvdArchiveListPresentationModel(bool adminMode, string userName) : base(adminMode, userName)
        {
        }

        public long CvdId { get; set; }

        public string CvdName { get; set; }

        public string TimeZone { get; set; }

        public IList<ExtendedArchiveInfo> Archives { get; set; }

        public bool HasMoreCvds { get; set; }
    }
}
