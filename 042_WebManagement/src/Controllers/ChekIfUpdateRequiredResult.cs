using System.Collections.Generic;
using Ralsalia.Management.Common;

namespace Web.Management.Controllers
{
    /// <summary>
    /// The CVDs on other versions of a layer: those to update, the reference CVDs that block, and
    /// all of them. An empty result means no CVD needs updating.
    /// </summary>
    public class ChekIfUpdateRequiredResult
    {
        public ChekIfUpdateRequiredResult()
        {
            UpdateRequiredManagementCvdInfos = new List<ManagementCvdInfo>();
            BlockedReferenceCvdsManagementCvdInfos = new List<ManagementCvdInfo>();
            CvdsUsingThisLayerManagementCvdInfos = new List<ManagementCvdInfo>();
        }

        public IList<ManagementCvdInfo> UpdateRequiredManagementCvdInfos { get; set; }
        public IList<ManagementCvdInfo> BlockedReferenceCvdsManagementCvdInfos { get; set; }
        public IList<ManagementCvdInfo> CvdsUsingThisLayerManagementCvdInfos { get; set; }
    }
}
