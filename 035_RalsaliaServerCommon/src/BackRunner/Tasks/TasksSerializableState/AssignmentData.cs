using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common
{
    /// <summary>
    /// One base image (by database id) for a set of CVDs, with the domain each CVD's device
    /// joins, as an assign-BI task keeps it.
    /// </summary>
    public class AssignmentData
    {
        public int biid;
        public IList<PvdId> cvdIds;
        public IList<DomainInfo> domainInfos;
    }

    /// <summary>
    /// A change of images for a set of CVDs, as an assign-layers task keeps it: the base image
    /// (0 for none), the app layers added and removed (database ids), and the layer group the
    /// change came from, when it came from one.
    /// </summary>
    public class AssignmentDataV2
    {
        public List<CvdIdDomainInfoPair> cvdPairs;
        public int biid;
        public List<int> addedLayers;
        public List<int> removedLayers;
        public int? layerGroup;
    }
}
