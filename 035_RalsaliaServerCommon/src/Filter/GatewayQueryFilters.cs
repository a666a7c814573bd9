/*
 * Declares the gateway-server filters, one class for each ElementProperties key. Each class passes
 * that key and a name string to its base filter, then attaches a new GatewayServerStatPageGetter
 * built around itself. The base type sets the kind of value: numeric for id, config port, port,
 * connections, cpu, used memory and total RAM; bool for up and ldaps; duration for upTime and
 * tokenTime; string for the rest. All seventeen classes use the same getter type.
 */
using Ralsalia.Server.Common.QueryProviders;
using Ralsalia.Common;

namespace Ralsalia.Server.Common.Filter
{
    #region Gateway query filters

    /// <summary>
    /// The attribute key must be a compile-time constant and is the same key passed to the base
    /// constructor; rename both together.
    /// </summary>
    [QueryFilterType(ElementProperties.GATEWAY_SERVER_ID)]
    public class GatewayServerIdQueryFilter : NumericQueryFilter
    {
        public GatewayServerIdQueryFilter() : base("id", ElementProperties.GATEWAY_SERVER_ID)
        {
            // This runs after the base constructor, so the getter is handed a filter that already
            // carries its name and key; each instance gets its own getter.
            PageGetter = new GatewayServerStatPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.GATEWAY_SERVER_NAME)]
    public class GatewayServerNameQueryFilter : StringQueryFilter
    {
        /// <summary>
        /// The name passed here is "server", while the key is GATEWAY_SERVER_NAME.
        /// </summary>
        public GatewayServerNameQueryFilter() : base("server", ElementProperties.GATEWAY_SERVER_NAME)
        {
            PageGetter = new GatewayServerStatPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.GATEWAY_SERVER_CONFIG_PORT)]
    public class GatewayServerConfigPortQueryFilter : NumericQueryFilter
    {
        /// <summary>
        /// Config port and the port filter further down are separate keys with separate names, and
        /// both use the numeric base.
        /// </summary>
        public GatewayServerConfigPortQueryFilter() : base("configPort", ElementProperties.GATEWAY_SERVER_CONFIG_PORT)
        {
            PageGetter = new GatewayServerStatPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.GATEWAY_SERVER_UP)]
    public class GatewayServerUpQueryFilter : BoolQueryFilter
    {
        /// <summary>
        /// Boolean base for the up flag; the uptime span right after is a separate duration filter.
        /// </summary>
        public GatewayServerUpQueryFilter() : base("up", ElementProperties.GATEWAY_SERVER_UP)
        {
            PageGetter = new GatewayServerStatPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.GATEWAY_SERVER_UPTIME)]
    public class GatewayServerUptimeQueryFilter : DurationQueryFilter
    {
        /// <summary>
        /// DurationQueryFilter base, which the token-time filter at the end of this file also uses.
        /// </summary>
        public GatewayServerUptimeQueryFilter() : base("upTime", ElementProperties.GATEWAY_SERVER_UPTIME)
        {
            PageGetter = new GatewayServerStatPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.GATEWAY_SERVER_MIRAGE_SERVER)]
    public class GatewayServerMirageServerQueryFilter : StringQueryFilter
    {
        /// <summary>
        /// String base for the mirage server name.
        /// </summary>
        public GatewayServerMirageServerQueryFilter() : base("mirageServer", ElementProperties.GATEWAY_SERVER_MIRAGE_SERVER)
        {
            PageGetter = new GatewayServerStatPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.GATEWAY_SERVER_PORT)]
    public class GatewayServerPortQueryFilter : NumericQueryFilter
    {
        public GatewayServerPortQueryFilter() : base("port", ElementProperties.GATEWAY_SERVER_PORT)
        {
            PageGetter = new GatewayServerStatPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.GATEWAY_SERVER_CONNECTIONS)]
    public class GatewayServerConnectionsQueryFilter : NumericQueryFilter
    {
        /// <summary>
        /// Numeric base for the connection count.
        /// </summary>
        public GatewayServerConnectionsQueryFilter() : base("connections", ElementProperties.GATEWAY_SERVER_CONNECTIONS)
        {
            PageGetter = new GatewayServerStatPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.GATEWAY_SERVER_CERTIFICATE_SUB)]
    public class GatewayServerCertSubQueryFilter : StringQueryFilter
    {
        /// <summary>
        /// The certificate subject and the certificate issuer below each get their own string
        /// filter.
        /// </summary>
        public GatewayServerCertSubQueryFilter() : base("certificateSubjectName", ElementProperties.GATEWAY_SERVER_CERTIFICATE_SUB)
        {
            PageGetter = new GatewayServerStatPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.GATEWAY_SERVER_CERTIFICATE_ISSUER)]
    public class GatewayServerCertIssuerQueryFilter : StringQueryFilter
    {
        public GatewayServerCertIssuerQueryFilter() : base("certificateIssuerName", ElementProperties.GATEWAY_SERVER_CERTIFICATE_ISSUER)
        {
            PageGetter = new GatewayServerStatPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.GATEWAY_SERVER_CPU)]
    public class GatewayServerCpuQueryFilter : NumericQueryFilter
    {
        /// <summary>
        /// Numeric base for cpu; the used-memory and total-RAM filters below use the same base.
        /// </summary>
        public GatewayServerCpuQueryFilter() : base("cpu", ElementProperties.GATEWAY_SERVER_CPU)
        {
            PageGetter = new GatewayServerStatPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.GATEWAY_SERVER_USED_MEMORY)]
    public class GatewayServerUsedMemoryQueryFilter : NumericQueryFilter
    {
        public GatewayServerUsedMemoryQueryFilter() : base("usedMemory", ElementProperties.GATEWAY_SERVER_USED_MEMORY)
        {
            PageGetter = new GatewayServerStatPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.GATEWAY_SERVER_TOTAL_RAM)]
    public class GatewayServerTotalRamQueryFilter : NumericQueryFilter
    {
        public GatewayServerTotalRamQueryFilter() : base("totalRam", ElementProperties.GATEWAY_SERVER_TOTAL_RAM)
        {
            PageGetter = new GatewayServerStatPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.GATEWAY_SERVER_LDAPS_ENABLED)]
    public class GatewayServerLDAPEnabledQueryFilter : BoolQueryFilter
    {
        /// <summary>
        /// The key LDAPS_ENABLED pairs with the short name "ldaps", and both are passed on
        /// unchanged.
        /// </summary>
        public GatewayServerLDAPEnabledQueryFilter() : base("ldaps", ElementProperties.GATEWAY_SERVER_LDAPS_ENABLED)
        {
            PageGetter = new GatewayServerStatPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.GATEWAY_SERVER_LDAPS_SERVER)]
    public class GatewayServerLDAPServerQueryFilter : StringQueryFilter
    {
        /// <summary>
        /// The LDAP server and bind user are string filters, separate from the boolean ldaps flag
        /// above.
        /// </summary>
        public GatewayServerLDAPServerQueryFilter() : base("ldapServer", ElementProperties.GATEWAY_SERVER_LDAPS_SERVER)
        {
            PageGetter = new GatewayServerStatPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.GATEWAY_SERVER_LDAPS_BIND_USER)]
    public class GatewayServerLDAPUserQueryFilter : StringQueryFilter
    {
        /// <summary>
        /// The key LDAPS_BIND_USER pairs with the name "ldapUser".
        /// </summary>
        public GatewayServerLDAPUserQueryFilter() : base("ldapUser", ElementProperties.GATEWAY_SERVER_LDAPS_BIND_USER)
        {
            PageGetter = new GatewayServerStatPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.GATEWAY_SERVER_TOKEN_TIME)]
    public class GatewayServerTokenTimeQueryFilter : DurationQueryFilter
    {
        /// <summary>
        /// The second duration filter in this file, paired with the same getter type as all the
        /// others.
        /// </summary>
        public GatewayServerTokenTimeQueryFilter() : base("tokenTime", ElementProperties.GATEWAY_SERVER_TOKEN_TIME)
        {
            PageGetter = new GatewayServerStatPageGetter(this);
        }
    }

    #endregion
}
