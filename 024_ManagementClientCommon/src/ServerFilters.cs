/*
 * Declares parser types for server columns and binds each to its ElementProperties key through
 * InputParserType. None adds members. Counts and ports go through the int base, memory sizes
 * through the long base, text columns through the string base, and CPU, up state, uptime and SSL
 * through their own bases.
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

    [InputParserType(ElementProperties.SERVER_ID)]
    public class ServerIdInputParser : NumericIntInputParser
    {
    }

    [InputParserType(ElementProperties.SERVER_NAME)]
    public class ServerNameInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.SERVER_CONNECTIONS)]
    public class ServerConnectionsInputParser : NumericIntInputParser
    {
    }

    [InputParserType(ElementProperties.SERVER_MAX_CONNECTIONS)]
    public class ServerMaxConnectionsInputParser : NumericIntInputParser
    {
    }

    /// <summary>
    /// CPU load is parsed through PercentageInputParser, the only column in these files that uses
    /// that base.
    /// </summary>
    [InputParserType(ElementProperties.SERVER_CPU)]
    public class ServerCpuInputParser : PercentageInputParser
    {
    }

    /// <summary>
    /// Used memory and total RAM both go through the long base.
    /// </summary>
    [InputParserType(ElementProperties.SERVER_USED_MEMORY)]
    public class ServerUsedMemoryInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.SERVER_TOTAL_RAM)]
    public class ServerTotalRamInputParser : NumericLongInputParser
    {
    }

    /// <summary>
    /// Up state is parsed as ServerStatusStringEnum through the int-based display enum parser,
    /// unlike the gateway server's UpDownInputParser.
    /// </summary>
    [InputParserType(ElementProperties.SERVER_UP)]
    public class ServerUpInputParser : DisplayIntEnumInputParser<ServerStatusStringEnum>
    {
    }

    [InputParserType(ElementProperties.SERVER_UPTIME)]
    public class ServerUptimeInputParser : TimeSpanInputParser
    {
    }

    [InputParserType(ElementProperties.SERVER_USE_SSL)]
    public class ServerSslInputParser : BoolInputParser
    {
    }

    [InputParserType(ElementProperties.SERVER_PORT)]
    public class ServerPortInputParser : NumericIntInputParser
    {
    }

    [InputParserType(ElementProperties.SERVER_CERTIFICATE_SUB)]
    public class ServerCertSubInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.SERVER_CERTIFICATE_ISSUER)]
    public class ServerCertIssuerInputParser : StringInputParser
    {
    }

    /// <summary>
    /// The server version is a plain string, not an image version.
    /// </summary>
    [InputParserType(ElementProperties.SERVER_VERSION)]
    public class ServerVersionInputParser : StringInputParser
    {
    }

    #endregion
}
