/*
 * Ties the gateway server's certificate, load, LDAPS and token settings to input parsers, with one
 * empty subclass per ElementProperties key, so the parsing rules come from the chosen base type.
 */
using Ralsalia.Common;

namespace Management.ClientCommon
{
    [InputParserType(ElementProperties.GATEWAY_SERVER_CERTIFICATE_ISSUER)]
    public class GatewayServerCertIssuerInputParser : StringInputParser { }

    [InputParserType(ElementProperties.GATEWAY_SERVER_CPU)]
    public class GatewayServerCpuInputParser : PercentageInputParser { }

    [InputParserType(ElementProperties.GATEWAY_SERVER_USED_MEMORY)]
    public class GatewayServerUsedMemoryInputParser : NumericLongInputParser { }

    [InputParserType(ElementProperties.GATEWAY_SERVER_TOTAL_RAM)]
    public class GatewayServerTotalRamInputParser : NumericLongInputParser { }

    /// <summary>
    /// The LDAPS switch is the only property in these files that uses OnOffInputParser; the class
    /// is named GatewayLDAPSEnabled.
    /// </summary>
    [InputParserType(ElementProperties.GATEWAY_SERVER_LDAPS_ENABLED)]
    public class GatewayLDAPSEnabled : OnOffInputParser { }

    [InputParserType(ElementProperties.GATEWAY_SERVER_LDAPS_SERVER)]
    public class GatewayServerLDAPServerInputParser : StringInputParser { }

    [InputParserType(ElementProperties.GATEWAY_SERVER_LDAPS_BIND_USER)]
    public class GatewayServerLDAPUserInputParser : StringInputParser { }

    /// <summary>
    /// Token time is the only property here that derives from TimeSpanInputParser.
    /// </summary>
    [InputParserType(ElementProperties.GATEWAY_SERVER_TOKEN_TIME)]
    public class GatewayServerTokenTimeInputParser : TimeSpanInputParser { }
}
