/*
 * Maps server statistics columns to typed query filters. Every class is built the same way: a
 * property path and the ElementProperties code from its attribute go to the base, and a
 * ServerStatPageGetter built from the new filter is attached. Id, connection counts, cpu, used
 * memory, total RAM and bind port use the numeric base. "up" is a string, "upTime" a duration and
 * "useSslTransport" a boolean. Certificate names and version are strings.
 */
using NHibernate;
using NHibernate.Criterion;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.PageGetter;

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// br info id failter
    /// </summary>
    [QueryFilterType(ElementProperties.SERVER_ID)]
    public class ServerIdQueryFilter : NumericQueryFilter
    {
        #region c-tor
        public ServerIdQueryFilter()
            : base("id", ElementProperties.SERVER_ID)
        {
            PageGetter = new ServerStatPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// br info name failter
    /// </summary>
    [QueryFilterType(ElementProperties.SERVER_NAME)]
    public class ServerNameQueryFilter : StringQueryFilter
    {
        #region c-tor
        /// <summary>
        /// The name column maps to the "server" property rather than a "name" property.
        /// </summary>
        public ServerNameQueryFilter()
            : base("server", ElementProperties.SERVER_NAME)
        {
            PageGetter = new ServerStatPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// br info connections failter
    /// </summary>
    [QueryFilterType(ElementProperties.SERVER_CONNECTIONS)]
    public class ServerConnectionsQueryFilter : NumericQueryFilter
    {
        #region c-tor
        /// <summary>
        /// Current connections and the maximum below are separate numeric columns, each filtered on
        /// its own.
        /// </summary>
        public ServerConnectionsQueryFilter()
            : base("connections", ElementProperties.SERVER_CONNECTIONS)
        {
            PageGetter = new ServerStatPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// br info maximum connections failter
    /// </summary>
    [QueryFilterType(ElementProperties.SERVER_MAX_CONNECTIONS)]
    public class ServerMaxConnectionsQueryFilter : NumericQueryFilter
    {
        #region c-tor
        public ServerMaxConnectionsQueryFilter()
            : base("maxConnections", ElementProperties.SERVER_MAX_CONNECTIONS)
        {
            PageGetter = new ServerStatPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// br info cpu failter
    /// </summary>
    [QueryFilterType(ElementProperties.SERVER_CPU)]
    public class ServerCpuQueryFilter : NumericQueryFilter
    {
        #region c-tor
        /// <summary>
        /// CPU, used memory and total RAM below are plain numeric columns on the statistics record.
        /// </summary>
        public ServerCpuQueryFilter()
            : base("cpu", ElementProperties.SERVER_CPU)
        {
            PageGetter = new ServerStatPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// br info usedMemory failter
    /// </summary>
    [QueryFilterType(ElementProperties.SERVER_USED_MEMORY)]
    public class ServerUsedMemoryQueryFilter : NumericQueryFilter
    {
        #region c-tor
        public ServerUsedMemoryQueryFilter()
            : base("usedMemory", ElementProperties.SERVER_USED_MEMORY)
        {
            PageGetter = new ServerStatPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// br info totalRam failter
    /// </summary>
    [QueryFilterType(ElementProperties.SERVER_TOTAL_RAM)]
    public class ServerTotalRamQueryFilter : NumericQueryFilter
    {
        #region c-tor
        public ServerTotalRamQueryFilter()
            : base("totalRam", ElementProperties.SERVER_TOTAL_RAM)
        {
            PageGetter = new ServerStatPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// br info up failter
    /// </summary>
    [QueryFilterType(ElementProperties.SERVER_UP)]
    public class ServerUpQueryFilter : StringQueryFilter
    {
        #region c-tor
        /// <summary>
        /// The up column is matched as a string, not through BoolQueryFilter as SSL use is.
        /// </summary>
        public ServerUpQueryFilter()
            : base("up", ElementProperties.SERVER_UP)
        {
            PageGetter = new ServerStatPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// br info uptime failter
    /// </summary>
    [QueryFilterType(ElementProperties.SERVER_UPTIME)]
    public class ServerUptimeQueryFilter : DurationQueryFilter
    {
        #region c-tor
        /// <summary>
        /// Uptime goes through DurationQueryFilter rather than the numeric base used by the other
        /// counters.
        /// </summary>
        public ServerUptimeQueryFilter()
            : base("upTime", ElementProperties.SERVER_UPTIME)
        {
            PageGetter = new ServerStatPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// br info use ssl transport failter
    /// </summary>
    [QueryFilterType(ElementProperties.SERVER_USE_SSL)]
    public class ServerUseSslQueryFilter : BoolQueryFilter
    {
        #region c-tor
        public ServerUseSslQueryFilter()
            : base("useSslTransport", ElementProperties.SERVER_USE_SSL)
        {
            PageGetter = new ServerStatPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// br info bind port failter
    /// </summary>
    [QueryFilterType(ElementProperties.SERVER_PORT)]
    public class ServerPortQueryFilter : NumericQueryFilter
    {
        #region c-tor
        /// <summary>
        /// The port column maps to "bindPort".
        /// </summary>
        public ServerPortQueryFilter()
            : base("bindPort", ElementProperties.SERVER_PORT)
        {
            PageGetter = new ServerStatPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// ssl certificate subject name failter
    /// </summary>
    [QueryFilterType(ElementProperties.SERVER_CERTIFICATE_SUB)]
    public class ServerCertSubQueryFilter : StringQueryFilter
    {
        #region c-tor
        /// <summary>
        /// Certificate subject and issuer names are separate string columns.
        /// </summary>
        public ServerCertSubQueryFilter()
            : base("certificateSubjectName", ElementProperties.SERVER_CERTIFICATE_SUB)
        {
            PageGetter = new ServerStatPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// ssl certificate issuer name failter
    /// </summary>
    [QueryFilterType(ElementProperties.SERVER_CERTIFICATE_ISSUER)]
    public class ServerCertIssuerQueryFilter : StringQueryFilter
    {
        #region c-tor
        public ServerCertIssuerQueryFilter()
            : base("certificateIssuerName", ElementProperties.SERVER_CERTIFICATE_ISSUER)
        {
            PageGetter = new ServerStatPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// http server version failter
    /// </summary>
    [QueryFilterType(ElementProperties.SERVER_VERSION)]
    public class ServerVersionQueryFilter : StringQueryFilter
    {
        #region c-tor
        /// <summary>
        /// Version is compared as a string.
        /// </summary>
        public ServerVersionQueryFilter()
            : base("version", ElementProperties.SERVER_VERSION)
        {
            PageGetter = new ServerStatPageGetter(this);
        }
        #endregion
    }
}
