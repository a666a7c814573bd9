/*
 * Declares parser types for the gateway server columns, each bound to its ElementProperties key
 * through InputParserType. The classes add no members: ids, ports and connection counts go through
 * the int base, names and the certificate subject through the string base, and status and uptime
 * through dedicated bases.
 */
using System.Windows.Forms;
using Ralsalia.Common.Events;
using Ralsalia.Management.Common.DisplayEnum;
using Ralsalia.Common;
using Management.ClientCommon.Controls;
using Ralsalia.Management.Common;

namespace Management.ClientCommon
{
    #region API

    [InputParserType(ElementProperties.GATEWAY_SERVER_ID)]
    public class GatewayServerIdInputParser : NumericIntInputParser
    {
    }

    [InputParserType(ElementProperties.GATEWAY_SERVER_NAME)]
    public class GatewayServerNameInputParser : StringInputParser
    {
    }

    /// <summary>
    /// Up state is parsed by UpDownInputParser, whereas ServerUpInputParser parses the same kind of
    /// column with ServerStatusStringEnum.
    /// </summary>
    [InputParserType(ElementProperties.GATEWAY_SERVER_UP)]
    public class GatewayServerUpInputParser : UpDownInputParser
    {
    }

    /// <summary>
    /// Uptime is parsed through TimeSpanInputParser, the same base as server uptime and transaction
    /// duration.
    /// </summary>
    [InputParserType(ElementProperties.GATEWAY_SERVER_UPTIME)]
    public class GatewayServerUptimeInputParser : TimeSpanInputParser
    {
    }

    [InputParserType(ElementProperties.GATEWAY_SERVER_CONFIG_PORT)]
    public class GatewayServerConfigPortInputParser : NumericIntInputParser
    {
    }

    [InputParserType(ElementProperties.GATEWAY_SERVER_MIRAGE_SERVER)]
    public class GatewayServerMirageServerInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.GATEWAY_SERVER_PORT)]
    public class GatewayServerPortInputParser : NumericIntInputParser
    {
    }

    [InputParserType(ElementProperties.GATEWAY_SERVER_CONNECTIONS)]
    public class GatewayServerConnectionsInputParser : NumericIntInputParser
    {
    }

    [InputParserType(ElementProperties.GATEWAY_SERVER_CERTIFICATE_SUB)]
    public class GatewayServerCertSubInputParser : StringInputParser
    {
    }
    #endregion
}
