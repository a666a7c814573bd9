using Ralsalia.Server.Common.QueryProviders;
using Ralsalia.Common;

namespace Ralsalia.Server.Common.Filter
{
    #region Gateway query filters

    [QueryFilterType(ElementProperties.GatewayServerId)]
    public class GatewayServerIdQueryFilter : NumericQueryFilter
    {
        /// <summary>
        /// Every gateway filter pages through GatewayServerStatPageGetter, so a new gateway column
        /// must construct the same getter to search the same list.
        /// </summary>
        public GatewayServerIdQueryFilter() : base("id", ElementProperties.GatewayServerId)
        {
            PageGetter = new GatewayServerStatPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.GatewayServerName)]
    public class GatewayServerNameQueryFilter : StringQueryFilter
    {
        /// <summary>
        /// The server name column is stored as "server". The literal must follow the stored field
        /// name, not the column title.
        /// </summary>
        public GatewayServerNameQueryFilter() : base("server", ElementProperties.GatewayServerName)
        {
            PageGetter = new GatewayServerStatPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.GatewayServerConfigPort)]
    public class GatewayServerConfigPortQueryFilter : NumericQueryFilter
    {
        /// <summary>
        /// The config port and the port are separate stored fields, and both are filtered as
        /// numbers.
        /// </summary>
        public GatewayServerConfigPortQueryFilter() : base("configPort", ElementProperties.GatewayServerConfigPort)
        {
            PageGetter = new GatewayServerStatPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.GatewayServerUp)]
    public class GatewayServerUpQueryFilter : BoolQueryFilter
    {
        /// <summary>
        /// "up" is a flag. It is separate from the uptime below, which holds an amount of time.
        /// </summary>
        public GatewayServerUpQueryFilter() : base("up", ElementProperties.GatewayServerUp)
        {
            PageGetter = new GatewayServerStatPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.GatewayServerUptime)]
    public class GatewayServerUptimeQueryFilter : DurationQueryFilter
    {
        /// <summary>
        /// Uptime and token time use DurationQueryFilter rather than DateTimeQueryFilter, so they
        /// are read as durations, not as points in time.
        /// </summary>
        public GatewayServerUptimeQueryFilter() : base("upTime", ElementProperties.GatewayServerUptime)
        {
            PageGetter = new GatewayServerStatPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.GatewayServerMirageServer)]
    public class GatewayServerMirageServerQueryFilter : StringQueryFilter
    {
        /// <summary>
        /// The "mirageServer" field is matched as text.
        /// </summary>
        public GatewayServerMirageServerQueryFilter() : base("mirageServer", ElementProperties.GatewayServerMirageServer)
        {
            PageGetter = new GatewayServerStatPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.GatewayServerPort)]
    public class GatewayServerPortQueryFilter : NumericQueryFilter
    {
        public GatewayServerPortQueryFilter() : base("port", ElementProperties.GatewayServerPort)
        {
            PageGetter = new GatewayServerStatPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.GatewayServerConnections)]
    public class GatewayServerConnectionsQueryFilter : NumericQueryFilter
    {
        /// <summary>
        /// The connection count is filtered as a number.
        /// </summary>
        public GatewayServerConnectionsQueryFilter() : base("connections", ElementProperties.GatewayServerConnections)
        {
            PageGetter = new GatewayServerStatPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.GatewayServerCertSub)]
    public class GatewayServerCertSubQueryFilter : StringQueryFilter
    {
        /// <summary>
        /// The certificate subject and issuer names are stored in separate text fields.
        /// </summary>
        public GatewayServerCertSubQueryFilter() : base("certificateSubjectName", ElementProperties.GatewayServerCertSub)
        {
            PageGetter = new GatewayServerStatPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.GatewayServerCertIssuer)]
    public class GatewayServerCertIssuerQueryFilter : StringQueryFilter
    {
        public GatewayServerCertIssuerQueryFilter() : base("certificateIssuerName", ElementProperties.GatewayServerCertIssuer)
        {
            PageGetter = new GatewayServerStatPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.GatewayServerCpu)]
    public class GatewayServerCpuQueryFilter : NumericQueryFilter
    {
        /// <summary>
        /// CPU, used memory and total RAM are three separate numeric fields. Each filter compares
        /// only its own field, with no relation drawn between them.
        /// </summary>
        public GatewayServerCpuQueryFilter() : base("cpu", ElementProperties.GatewayServerCpu)
        {
            PageGetter = new GatewayServerStatPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.GatewayServerUsedMemory)]
    public class GatewayServerUsedMemoryQueryFilter : NumericQueryFilter
    {
        public GatewayServerUsedMemoryQueryFilter() : base("usedMemory", ElementProperties.GatewayServerUsedMemory)
        {
            PageGetter = new GatewayServerStatPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.GatewayServerTotalRam)]
    public class GatewayServerTotalRamQueryFilter : NumericQueryFilter
    {
        public GatewayServerTotalRamQueryFilter() : base("totalRam", ElementProperties.GatewayServerTotalRam)
        {
            PageGetter = new GatewayServerStatPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.GatewayServerLDAPEnabled)]
    public class GatewayServerLDAPEnabledQueryFilter : BoolQueryFilter
    {
        /// <summary>
        /// The LDAP enabled flag is stored under "ldaps". The field name and the property name
        /// differ, so keep them paired by hand.
        /// </summary>
        public GatewayServerLDAPEnabledQueryFilter() : base("ldaps", ElementProperties.GatewayServerLDAPEnabled)
        {
            PageGetter = new GatewayServerStatPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.GatewayServerLDAPServer)]
    public class GatewayServerLDAPServerQueryFilter : StringQueryFilter
    {
        /// <summary>
        /// The LDAP server and user are matched as text.
        /// </summary>
        public GatewayServerLDAPServerQueryFilter() : base("ldapServer", ElementProperties.GatewayServerLDAPServer)
        {
            PageGetter = new GatewayServerStatPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.GatewayServerLDAPUser)]
    public class GatewayServerLDAPUserQueryFilter : StringQueryFilter
    {
        public GatewayServerLDAPUserQueryFilter() : base("ldapUser", ElementProperties.GatewayServerLDAPUser)
        {
            PageGetter = new GatewayServerStatPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.GatewayServerTokenTime)]
    public class GatewayServerTokenTimeQueryFilter : DurationQueryFilter
    {
        public GatewayServerTokenTimeQueryFilter() : base("tokenTime", ElementProperties.GatewayServerTokenTime)
        {
            PageGetter = new GatewayServerStatPageGetter(this);
        }
    }

    #endregion
}
