/*
 * Page model for the CVD list view, adding the search text, the list and a flag for whether to
 * show it to the shared layout data. The three-argument constructor gives an empty, hidden list
 * before any search, and the four-argument one shows the list it is given as is. In both, a null
 * search string becomes empty.
 */
using System.Collections.Generic;
using Ralsalia.Management.Common;

namespace Ralsalia.Web.CvdExplorer.ViewModels
{
    public class CvdListPresentationModel : SiteMasterModel
    {
        public string SearchString { get; set; }

        public IList<ExplorerCvdInfo> CvdList { get; set; }

        public bool ShowCvdList { get; set; }

        public CvdListPresentationModel(string userName, bool adminMode, string searchString)
            : base(adminMode, userName)
        {
            SearchString = (string.IsNullOrEmpty(searchString)) ? "" : searchString;
            ShowCvdList = false;
            CvdList = new List<ExplorerCvdInfo>();       
        }

        public CvdListPresentationModel(string userName, bool adminMode, string searchString, IList<ExplorerCvdInfo> cvdList)
            : base(adminMode, userName)
        {
            SearchString = (string.IsNullOrEmpty(searchString)) ? "" : searchString;
            ShowCvdList = true;
            CvdList = cvdList;
        }
    }
}
