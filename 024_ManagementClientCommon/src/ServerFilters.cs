using System.Windows.Forms;
using Management.ClientCommon.ExtControls;
using Ralsalia.Common.Events;
using Ralsalia.Management.Common.DisplayEnum;
using Ralsalia.Common;
using Management.ClientCommon.Controls;
using Ralsalia.Management.Common;

namespace Management.ClientCommon
{
    #region API

    /// <summary>
    /// Server ids, connection counts and ports are all int.
    /// </summary>
    [InputParserType(ElementProperties.ServerIdInputParser)]
    public class ServerIdInputParser : NumericIntInputParser
    {
    }

    [InputParserType(ElementProperties.ServerNameInputParser)]
    public class ServerNameInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.ServerConnectionsInputParser)]
    public class ServerConnectionsInputParser : NumericIntInputParser
    {
    }

    [InputParserType(ElementProperties.ServerMaxConnectionsInputParser)]
    public class ServerMaxConnectionsInputParser : NumericIntInputParser
    {
    }

    /// <summary>
    /// CPU load is read by the percentage parser and not as a raw number.
    /// </summary>
    [InputParserType(ElementProperties.ServerCpuInputParser)]
    public class ServerCpuInputParser : PercentageInputParser
    {
    }

    /// <summary>
    /// Memory figures are long, so values beyond the int range can be filtered.
    /// </summary>
    [InputParserType(ElementProperties.ServerUsedMemoryInputParser)]
    public class ServerUsedMemoryInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.ServerTotalRamInputParser)]
    public class ServerTotalRamInputParser : NumericLongInputParser
    {
    }

    /// <summary>
    /// The up state is a display enum mapped to int here. The gateway list uses its own up/down
    /// parser instead.
    /// </summary>
    [InputParserType(ElementProperties.ServerUpInputParser)]
    public class ServerUpInputParser : DisplayIntEnumInputParser<ServerStatusStringEnum>
    {
    }

    /// <summary>
    /// Uptime is a time span, the same as the gateway uptime.
    /// </summary>
    [InputParserType(ElementProperties.ServerUptimeInputParser)]
    public class ServerUptimeInputParser : TimeSpanInputParser
    {
    }

    /// <summary>
    /// The SSL flag is read by the shared bool parser.
    /// </summary>
    [InputParserType(ElementProperties.ServerSslInputParser)]
    public class ServerSslInputParser : BoolInputParser
    {
    }

    [InputParserType(ElementProperties.ServerPortInputParser)]
    public class ServerPortInputParser : NumericIntInputParser
    {
    }

    [InputParserType(ElementProperties.ServerCertSubInputParser)]
    public class ServerCertSubInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.ServerCertIssuerInputParser)]
    public class ServerCertIssuerInputParser : StringInputParser
    {
    }

    /// <summary>
    /// The version is compared as text, not with the image version parser.
    /// </summary>
    [InputParserType(ElementProperties.ServerVersionInputParser)]
    public class ServerVersionInputParser : StringInputParser
    {
    }

    #endregion
}
