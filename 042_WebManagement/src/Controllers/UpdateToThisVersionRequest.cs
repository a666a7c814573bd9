using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Web.Management.Controllers
{
    /// <summary>
    /// The CVDs to move to one base layer version, and the ones left blocked.
    /// </summary>
    public class UpdateToThisVersionRequest
    {
        public IList<PvdId> CvdsToUpdate { get; set; }
        public IList<long> BlockedCvdsIds { get; set; }
        public ImageIdentifier BiIdentifier { get; set; }
    }
}
