/*
 * Declares eight filters over combined management node records, one per field. id, cpu, ram and
 * totalRam use the numeric base, while name, version, mongoVolumePath and status use the string
 * base. Each class carries the same ElementProperties value in its attribute and its base call.
 * Each constructor sets PageGetter to a new CombinedMgmtNodePageGetter wrapping the filter.
 */
using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.COMBINED_MGMT_NODE_ID)]
    public class CombinedMgmtNodeIdQueryFilter : NumericQueryFilter
    {
        public CombinedMgmtNodeIdQueryFilter() : base("id", ElementProperties.COMBINED_MGMT_NODE_ID) { PageGetter = new CombinedMgmtNodePageGetter(this); }
    }

    [QueryFilterType(ElementProperties.COMBINED_MGMT_NODE_CPU)]
    public class CombinedMgmtNodeCpuQueryFilter : NumericQueryFilter
    {
        public CombinedMgmtNodeCpuQueryFilter() : base("cpu", ElementProperties.COMBINED_MGMT_NODE_CPU) { PageGetter = new CombinedMgmtNodePageGetter(this); }
    }

    [QueryFilterType(ElementProperties.COMBINED_MGMT_NODE_RAM)]
    public class CombinedMgmtNodeRamQueryFilter : NumericQueryFilter
    {
        public CombinedMgmtNodeRamQueryFilter() : base("ram", ElementProperties.COMBINED_MGMT_NODE_RAM) { PageGetter = new CombinedMgmtNodePageGetter(this); }
    }

    /// <summary>
    /// ram and totalRam are separate fields with separate filters; a condition on one places no
    /// limit on the other.
    /// </summary>
    [QueryFilterType(ElementProperties.COMBINED_MGMT_NODE_TOTAL_RAM)]
    public class CombinedMgmtNodeTotalRamQueryFilter : NumericQueryFilter
    {
        public CombinedMgmtNodeTotalRamQueryFilter() : base("totalRam", ElementProperties.COMBINED_MGMT_NODE_TOTAL_RAM) { PageGetter = new CombinedMgmtNodePageGetter(this); }
    }

    [QueryFilterType(ElementProperties.COMBINED_MGMT_NODE_NAME)]
    public class CombinedMgmtNodeNameQueryFilter : StringQueryFilter
    {
        public CombinedMgmtNodeNameQueryFilter() : base("name", ElementProperties.COMBINED_MGMT_NODE_NAME) { PageGetter = new CombinedMgmtNodePageGetter(this); }
    }

    [QueryFilterType(ElementProperties.COMBINED_MGMT_NODE_VERSION)]
    public class CombinedMgmtNodeVersionQueryFilter : StringQueryFilter
    {
        public CombinedMgmtNodeVersionQueryFilter() : base("version", ElementProperties.COMBINED_MGMT_NODE_VERSION) { PageGetter = new CombinedMgmtNodePageGetter(this); }
    }

    /// <summary>
    /// The volume path is matched as a plain string, so it is compared as text with no path
    /// handling in this class.
    /// </summary>
    [QueryFilterType(ElementProperties.COMBINED_MGMT_NODE_MONGO_VOLUME_PATH)]
    public class CombinedMgmtNodeMongoVolumePathQueryFilter : StringQueryFilter
    {
        public CombinedMgmtNodeMongoVolumePathQueryFilter() : base("mongoVolumePath", ElementProperties.COMBINED_MGMT_NODE_MONGO_VOLUME_PATH) { PageGetter = new CombinedMgmtNodePageGetter(this); }
    }

    /// <summary>
    /// Status is a string filter here, unlike the numeric status filter used for download-only
    /// CVDs.
    /// </summary>
    [QueryFilterType(ElementProperties.COMBINED_MGMT_NODE_STATUS)]
    public class CombinedMgmtNodeStatusQueryFilter : StringQueryFilter
    {
        public CombinedMgmtNodeStatusQueryFilter() : base("status", ElementProperties.COMBINED_MGMT_NODE_STATUS) { PageGetter = new CombinedMgmtNodePageGetter(this); }
    }
}
