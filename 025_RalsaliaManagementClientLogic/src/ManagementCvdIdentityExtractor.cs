/*
 * Returns a management CVD's PvdId as its identity key, so two info objects with the same PvdId
 * count as one element.
 */
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic
{
    public class ManagementCvdIdentityExtractor : IIdentityExtractor<ManagementCvdInfo, PvdId>
    {
        public PvdId ExtractIdentity(ManagementCvdInfo element)
        {
            return element.PvdId;
        }
    }
}
