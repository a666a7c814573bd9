/*
 * Loads the requested CVDs together with their containers, volumes, base images and objects
 * through the given NHibernate session. Each CVD is assigned to the part at the same index as its
 * id.
 */
using System.Linq;
using NHibernate;
using Ralsalia.Server.Common.Database;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Server.Reports.ProgramList.DataFetching
{
    public class CvdFetcher : DataFetcherBase
    {
        private readonly ISession session;
        private readonly IManagementStorageOperations managementStorageOperations;

        public CvdFetcher(ISession session)
        {
            this.session = session;
            managementStorageOperations = ManagementEnvironment.GetManagementStorageOperations();
        }

        protected override void InternalFetch(ProgramListDataToFetch dataToFetch, ProgramListFetchedData data)
        {
            if (dataToFetch.CvdIds == null) return;
            // Nulls are removed and duplicates collapsed, so each CVD is queried once. A repeated
            // id still fills every index where it appears.
            var validCvdIds = dataToFetch.CvdIds.Where(x => x != null).Distinct().ToList();
            if (validCvdIds.Any())
            {
                var fetchedCvds = managementStorageOperations.GetCvdsWithContainersAndVolumesAndBIsAndObjects(session, validCvdIds);
                // Keys results by PvdId. If PvdId appears twice, the first item wins.
                var hashedFetchedCvds = HashValues(fetchedCvds, cvd => cvd.PvdId);
                for (var i = 0; i < dataToFetch.CvdIds.Count; i++)
                {
                    // An id not returned by storage throws KeyNotFoundException, which Fetch
                    // reports as UnableToFetchDataException.
                    if (dataToFetch.CvdIds[i] != null)
                        data.ObjectsToProcess[i].Cvd = hashedFetchedCvds[dataToFetch.CvdIds[i]];
                }
            }
        }

    }
}
