using System.Collections.Generic;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Tools.AutoIntegrityScheduler
{
    /// <summary>
    /// Acts as an adapter between the AI module and the AdminApi interface
    /// </summary>
    public interface IAutoIntegrityAdminApiAdapter
    {
        /// <summary>
        /// Source events from which the scheduler picks CVDs.
        /// </summary>
        IEnumerable<EventInfo> GetAllRelevantEvents();

        /// <summary>
        /// Creates a collection from a filter and returns its id for AddCvdsToCollection.
        /// </summary>
        CollectionId AddCollection(string name, string description, FilterExpression filter);
        
        void AddCvdsToCollection(CollectionId collectionId, IList<PvdId> pvds);

        IEnumerable<ManagementCvdInfo> GetCvds(IEnumerable<PvdId> cvdIds);
    }
}
