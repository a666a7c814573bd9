/*
 * Maps the combined management node's properties to input parsers: ID and name, status, resource
 * figures, version and storage path. Each class is an empty subclass, so the ElementProperties key
 * in its attribute and its base class are its whole definition.
 */
using Ralsalia.Common;
using Ralsalia.Management.Common.DisplayEnum;

namespace Management.ClientCommon
{
    [InputParserType(ElementProperties.COMBINED_MGMT_NODE_ID)]
    public class CombinedMgmtNodeIdInputParser : NumericLongInputParser { }

    [InputParserType(ElementProperties.COMBINED_MGMT_NODE_NAME)]
    public class CombinedMgmtNodeNameInputParser : StringInputParser { }

    /// <summary>
    /// Status is the only property in these files read through DisplayLongEnumInputParser, and the
    /// generic argument chooses CombinedMgmtStatusTypeStringEnum as its enum.
    /// </summary>
    [InputParserType(ElementProperties.COMBINED_MGMT_NODE_STATUS)]
    public class CombinedMgmtNodeStatusInputParser : DisplayLongEnumInputParser<CombinedMgmtStatusTypeStringEnum> { }

    /// <summary>
    /// CPU here derives from NumericIntInputParser, whereas the gateway server's CPU uses
    /// PercentageInputParser.
    /// </summary>
    [InputParserType(ElementProperties.COMBINED_MGMT_NODE_CPU)]
    public class CombinedMgmtNodeCpuInputParser : NumericIntInputParser { }

    [InputParserType(ElementProperties.COMBINED_MGMT_NODE_RAM)]
    public class CombinedMgmtNodeRamInputParser : NumericLongInputParser { }

    [InputParserType(ElementProperties.COMBINED_MGMT_NODE_TOTAL_RAM)]
    public class CombinedMgmtNodeTotalRamInputParser : NumericLongInputParser { }

    [InputParserType(ElementProperties.COMBINED_MGMT_NODE_VERSION)]
    public class CombinedMgmtNodeVersionInputParser : StringInputParser { }

    [InputParserType(ElementProperties.COMBINED_MGMT_NODE_MONGO_VOLUME_PATH)]
    public class CombinedMgmtNodeMongoVolumePathInputParser : StringInputParser { }
}
