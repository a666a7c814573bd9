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
    /// Gateway ids, ports and connection counts are int.
    /// </summary>
    [InputParserType(ElementProperties.GatewayServerIdInputParser)]
    public class GatewayServerIdInputParser : NumericIntInputParser
    {
    }

    [InputParserType(ElementProperties.GatewayServerNameInputParser)]
    public class GatewayServerNameInputParser : StringInputParser
    {
    }

    /// <summary>
    /// The up state uses UpDownInputParser, unlike the server list, which uses a display enum.
    /// </summary>
    [InputParserType(ElementProperties.GatewayServerUpInputParser)]
    public class GatewayServerUpInputParser : UpDownInputParser
    {
    }

    /// <summary>
    /// Uptime is read as a time span.
    /// </summary>
    [InputParserType(ElementProperties.GatewayServerUptimeInputParser)]
    public class GatewayServerUptimeInputParser : TimeSpanInputParser
    {
    }

    [InputParserType(ElementProperties.GatewayServerConfigPortInputParser)]
    public class GatewayServerConfigPortInputParser : NumericIntInputParser
    {
    }

    /// <summary>
    /// The linked server is matched by its name as text.
    /// </summary>
    [InputParserType(ElementProperties.GatewayServerMirageServerInputParser)]
    public class GatewayServerMirageServerInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.GatewayServerPortInputParser)]
    public class GatewayServerPortInputParser : NumericIntInputParser
    {
    }

    [InputParserType(ElementProperties.GatewayServerConnectionsInputParser)]
    public class GatewayServerConnectionsInputParser : NumericIntInputParser
    {
    }

    [InputParserType(ElementProperties.GatewayServerCertSubInputParser)]
    public class GatewayServerCertSubInputParser : StringInputParser
    {
    }
    #endregion
}
