/*
 * Loads the requested containers from storage through the given NHibernate session in one call.
 * Each container is assigned to the part of the fetched data at the same index as its id.
 */
using System.Linq;
using NHibernate;
using Ralsalia.Server.Common.Database;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Server.Reports.ProgramList.DataFetching
{
    public class ContainerFetcher : DataFetcherBase
    {
        private readonly ISession session;
        private readonly ICommonStorageOperations commonStorageOperations;

        public ContainerFetcher(ISession session)
        {
            this.session = session;
            commonStorageOperations = ManagementEnvironment.GetCommonStorageOperations();
        }

        protected override void InternalFetch(ProgramListDataToFetch dataToFetch, ProgramListFetchedData data)
        {
            if (dataToFetch.ContainerIds == null) return;
            // Null ids are dropped from the query but still occupy their index positions below.
            var validContainerIds = dataToFetch.ContainerIds.Where(x => x != null).ToList();
            if (validContainerIds.Any())
            {
                var fetchedContainers = commonStorageOperations.GetContainersWithObjects(session, validContainerIds);
                // If storage returns the same ContainerId twice, HashValues keeps the first.
                var hashedFetchedContainers = HashValues(fetchedContainers, device => device.ContainerId);
                for (var i = 0; i < dataToFetch.ContainerIds.Count; i++)
                {
                    // ContainerIds and ObjectsToProcess are parallel by index. A requested id
                    // missing from the results throws KeyNotFoundException, which Fetch wraps as
                    // UnableToFetchDataException.
                    if (dataToFetch.ContainerIds[i] != null)
                        data.ObjectsToProcess[i].Container = hashedFetchedContainers[dataToFetch.ContainerIds[i]];
                }
            }
        }

    }
}
