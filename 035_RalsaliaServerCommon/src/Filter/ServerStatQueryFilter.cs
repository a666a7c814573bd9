using NHibernate;
using NHibernate.Criterion;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Core;
using Ralsalia.Server.Common.PageGetter;

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// br info id failter
    /// </summary>
    [QueryFilterType(ElementProperties.ServerIdQueryFilter)]
    public class ServerIdQueryFilter : NumericQueryFilter
    {
        #region c-tor
        /// <summary>
        /// Server statistic filters all page through ServerStatPageGetter and read root properties
        /// of the statistics entity.
        /// </summary>
        public ServerIdQueryFilter()
            : base("id", ElementProperties.ServerIdQueryFilter)
        {
            PageGetter = new ServerStatPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// br info name failter
    /// </summary>
    [QueryFilterType(ElementProperties.ServerNameQueryFilter)]
    public class ServerNameQueryFilter : StringQueryFilter
    {
        #region c-tor
        /// <summary>
        /// The server name is stored in the server property.
        /// </summary>
        public ServerNameQueryFilter()
            : base("server", ElementProperties.ServerNameQueryFilter)
        {
            PageGetter = new ServerStatPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// br info connections failter
    /// </summary>
    [QueryFilterType(ElementProperties.ServerConnectionsQueryFilter)]
    public class ServerConnectionsQueryFilter : NumericQueryFilter
    {
        #region c-tor
        public ServerConnectionsQueryFilter()
            : base("connections", ElementProperties.ServerConnectionsQueryFilter)
        {
            PageGetter = new ServerStatPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// br info maximum connections failter
    /// </summary>
    [QueryFilterType(ElementProperties.ServerMaxConnectionsQueryFilter)]
    public class ServerMaxConnectionsQueryFilter : NumericQueryFilter
    {
        #region c-tor
        public ServerMaxConnectionsQueryFilter()
            : base("maxConnections", ElementProperties.ServerMaxConnectionsQueryFilter)
        {
            PageGetter = new ServerStatPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// br info cpu failter
    /// </summary>
    [QueryFilterType(ElementProperties.ServerCpuQueryFilter)]
    public class ServerCpuQueryFilter : NumericQueryFilter
    {
        #region c-tor
        /// <summary>
        /// cpu, usedMemory and totalRam are compared as plain numbers in whatever units the stored
        /// values hold.
        /// </summary>
        public ServerCpuQueryFilter()
            : base("cpu", ElementProperties.ServerCpuQueryFilter)
        {
            PageGetter = new ServerStatPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// br info usedMemory failter
    /// </summary>
    [QueryFilterType(ElementProperties.ServerUsedMemoryQueryFilter)]
    public class ServerUsedMemoryQueryFilter : NumericQueryFilter
    {
        #region c-tor
        public ServerUsedMemoryQueryFilter()
            : base("usedMemory", ElementProperties.ServerUsedMemoryQueryFilter)
        {
            PageGetter = new ServerStatPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// br info totalRam failter
    /// </summary>
    [QueryFilterType(ElementProperties.ServerTotalRamQueryFilter)]
    public class ServerTotalRamQueryFilter : NumericQueryFilter
    {
        #region c-tor
        public ServerTotalRamQueryFilter()
            : base("totalRam", ElementProperties.ServerTotalRamQueryFilter)
        {
            PageGetter = new ServerStatPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// br info up failter
    /// </summary>
    [QueryFilterType(ElementProperties.ServerUpQueryFilter)]
    public class ServerUpQueryFilter : StringQueryFilter
    {
        #region c-tor
        /// <summary>
        /// up is matched with string rules, not as a bool like useSslTransport.
        /// </summary>
        public ServerUpQueryFilter()
            : base("up", ElementProperties.ServerUpQueryFilter)
        {
            PageGetter = new ServerStatPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// br info uptime failter
    /// </summary>
    [QueryFilterType(ElementProperties.ServerUptimeQueryFilter)]
    public class ServerUptimeQueryFilter : DurationQueryFilter
    {
        #region c-tor
        /// <summary>
        /// Parsing and comparison of upTime come from DurationQueryFilter rather than
        /// NumericQueryFilter.
        /// </summary>
        public ServerUptimeQueryFilter()
            : base("upTime", ElementProperties.ServerUptimeQueryFilter)
        {
            PageGetter = new ServerStatPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// br info use ssl transport failter
    /// </summary>
    [QueryFilterType(ElementProperties.ServerUseSslQueryFilter)]
    public class ServerUseSslQueryFilter : BoolQueryFilter
    {
        #region c-tor
        public ServerUseSslQueryFilter()
            : base("useSslTransport", ElementProperties.ServerUseSslQueryFilter)
        {
            PageGetter = new ServerStatPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// br info bind port failter
    /// </summary>
    [QueryFilterType(ElementProperties.ServerPortQueryFilter)]
    public class ServerPortQueryFilter : NumericQueryFilter
    {
        #region c-tor
        /// <summary>
        /// The bind port is compared numerically.
        /// </summary>
        public ServerPortQueryFilter()
            : base("bindPort", ElementProperties.ServerPortQueryFilter)
        {
            PageGetter = new ServerStatPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// ssl certificate subject name failter
    /// </summary>
    [QueryFilterType(ElementProperties.ServerCertSubQueryFilter)]
    public class ServerCertSubQueryFilter : StringQueryFilter
    {
        #region c-tor
        /// <summary>
        /// Certificate subject and issuer are string matches on separate properties.
        /// </summary>
        public ServerCertSubQueryFilter()
            : base("certificateSubjectName", ElementProperties.ServerCertSubQueryFilter)
        {
            PageGetter = new ServerStatPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// ssl certificate issuer name failter
    /// </summary>
    [QueryFilterType(ElementProperties.ServerCertIssuerQueryFilter)]
    public class ServerCertIssuerQueryFilter : StringQueryFilter
    {
        #region c-tor
        public ServerCertIssuerQueryFilter()
            : base("certificateIssuerName", ElementProperties.ServerCertIssuerQueryFilter)
        {
            PageGetter = new ServerStatPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// http server version failter
    /// </summary>
    [QueryFilterType(ElementProperties.ServerVersionQueryFilter)]
    public class ServerVersionQueryFilter : StringQueryFilter
    {
        #region c-tor
        public ServerVersionQueryFilter()
            : base("version", ElementProperties.ServerVersionQueryFilter)
        {
            PageGetter = new ServerStatPageGetter(this);
        }
        #endregion
    }
}
