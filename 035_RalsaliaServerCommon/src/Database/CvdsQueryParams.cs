using System.Collections.Generic;
using NHibernate;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Database
{
    /// <summary>
    /// Which CVDs to load and which of their associations to load with them in the same query.
    /// </summary>
    public class CvdsQueryParams
    {
        public CvdsQueryParams(ISession session, IEnumerable<PvdId> pvdIds)
        {
            Session = session;
            PvdIds = pvdIds;
        }

        public ISession Session { get; private set; }

        public IEnumerable<PvdId> PvdIds { get; private set; }

        public bool IncludeCvdContainers { get; set; }

        public bool IncludeContainerObjects { get; set; }

        public bool IncludeVolume { get; set; }

        public bool IncludeBis { get; set; }

        public bool IncludePolicy { get; set; }
    }
}
