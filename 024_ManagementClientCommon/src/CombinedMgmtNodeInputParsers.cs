using Ralsalia.Common;
using Ralsalia.Management.Common.DisplayEnum;

namespace Management.ClientCommon
{
    /// <summary>
    /// Node ids are longs, but CPU below is an int while RAM values are longs.
    /// </summary>
    [InputParserType(ElementProperties.CombinedMgmtNodeId)]
    public class CombinedMgmtNodeIdInputParser : NumericLongInputParser { }

    [InputParserType(ElementProperties.CombinedMgmtNodeName)]
    public class CombinedMgmtNodeNameInputParser : StringInputParser { }

    /// <summary>
    /// Status uses the long-backed display enum, unlike the int-backed enums for instances.
    /// </summary>
    [InputParserType(ElementProperties.CombinedMgmtNodeStatus)]
    public class CombinedMgmtNodeStatusInputParser : DisplayLongEnumInputParser<CombinedMgmtStatusTypeStringEnum> { }

    /// <summary>
    /// CPU is a plain int here, not the percentage parser the gateway CPU uses.
    /// </summary>
    [InputParserType(ElementProperties.CombinedMgmtNodeCpu)]
    public class CombinedMgmtNodeCpuInputParser : NumericIntInputParser { }

    [InputParserType(ElementProperties.CombinedMgmtNodeRam)]
    public class CombinedMgmtNodeRamInputParser : NumericLongInputParser { }

    [InputParserType(ElementProperties.CombinedMgmtNodeTotalRam)]
    public class CombinedMgmtNodeTotalRamInputParser : NumericLongInputParser { }

    /// <summary>
    /// Node version is a free string, unlike layer group versions, which use the image version
    /// parser.
    /// </summary>
    [InputParserType(ElementProperties.CombinedMgmtNodeVersion)]
    public class CombinedMgmtNodeVersionInputParser : StringInputParser { }

    [InputParserType(ElementProperties.CombinedMgmtNodeMongoVolumePath)]
    public class CombinedMgmtNodeMongoVolumePathInputParser : StringInputParser { }
}
