using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// These filters page management nodes through CombinedMgmtNodePageGetter. The classes say
    /// CombinedMgmtNode and the properties say MongoNode; the attribute alone links the two.
    /// </summary>
    [QueryFilterType(ElementProperties.ElementMongoNodeId)]
    public class CombinedMgmtNodeIdQueryFilter : NumericQueryFilter
    {
        public CombinedMgmtNodeIdQueryFilter() : base("id", ElementProperties.ElementMongoNodeId) { PageGetter = new CombinedMgmtNodePageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ElementMongoNodeCpu)]
    public class CombinedMgmtNodeCpuQueryFilter : NumericQueryFilter
    {
        public CombinedMgmtNodeCpuQueryFilter() : base("cpu", ElementProperties.ElementMongoNodeCpu) { PageGetter = new CombinedMgmtNodePageGetter(this); }
    }

    /// <summary>
    /// ram and totalRam are independent numeric fields. A condition on one never refers to the
    /// other, so no ratio between them can be filtered.
    /// </summary>
    [QueryFilterType(ElementProperties.ElementMongoNodeRam)]
    public class CombinedMgmtNodeRamQueryFilter : NumericQueryFilter
    {
        public CombinedMgmtNodeRamQueryFilter() : base("ram", ElementProperties.ElementMongoNodeRam) { PageGetter = new CombinedMgmtNodePageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ElementMongoNodeTotalRam)]
    public class CombinedMgmtNodeTotalRamQueryFilter : NumericQueryFilter
    {
        public CombinedMgmtNodeTotalRamQueryFilter() : base("totalRam", ElementProperties.ElementMongoNodeTotalRam) { PageGetter = new CombinedMgmtNodePageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ElementMongoNodeName)]
    public class CombinedMgmtNodeNameQueryFilter : StringQueryFilter
    {
        public CombinedMgmtNodeNameQueryFilter() : base("name", ElementProperties.ElementMongoNodeName) { PageGetter = new CombinedMgmtNodePageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ElementMongoNodeVersion)]
    public class CombinedMgmtNodeVersionQueryFilter : StringQueryFilter
    {
        public CombinedMgmtNodeVersionQueryFilter() : base("version", ElementProperties.ElementMongoNodeVersion) { PageGetter = new CombinedMgmtNodePageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ElementMongoNodeMongoVolumePath)]
    public class CombinedMgmtNodeMongoVolumePathQueryFilter : StringQueryFilter
    {
        public CombinedMgmtNodeMongoVolumePathQueryFilter() : base("mongoVolumePath", ElementProperties.ElementMongoNodeMongoVolumePath) { PageGetter = new CombinedMgmtNodePageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ElementMongoNodeStatus)]
    public class CombinedMgmtNodeStatusQueryFilter : StringQueryFilter
    {
        /// <summary>
        /// Status is matched as text here, unlike the numeric status filters for assignments and
        /// download-only machines.
        /// </summary>
        public CombinedMgmtNodeStatusQueryFilter() : base("status", ElementProperties.ElementMongoNodeStatus) { PageGetter = new CombinedMgmtNodePageGetter(this); }
    }
}
