/*
 * Loads the CVD for every validation entry that names a CvdId and stores it in the output entry at
 * the same position. The distinct ids are fetched in a single storage call within the session,
 * together with their containers, volumes and related objects, and are then indexed by PvdId. A
 * CVD that is missing clears CvdFetched on that entry. When an entry has no ContainerId of its
 * own, its Device is taken from the CVD's container, so callers can name either a container or
 * just a CVD.
 */
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Database;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Fetchers
{
    public class ValidationCvdDataFetcher : MappedDataFetcher
    {
        private readonly ISession session;
        private readonly IManagementStorageOperations managementStorageOperations;

        public ValidationCvdDataFetcher(ISession session)
        {
            this.session = session;
            this.managementStorageOperations = ManagementEnvironment.GetManagementStorageOperations();
        }

        protected override void InternalFetch(ValidationDataIn dataToFetch, ValidationDataOut extractedData)
        {
            // Distinct means that entries sharing a CVD cause it to be requested once. For
            // example, three entries all naming the same id produce a list holding one id.
            IList<PvdId> cvdIds = dataToFetch.Info.Where(x => (x.CvdId != null)).Select(x => x.CvdId).Distinct().ToList();
            if (cvdIds.Any())
            {
                IList<Pvd> volumes = managementStorageOperations.GetCvdsWithContainersAndVolumesAndBIsAndObjects(session, cvdIds);
                IDictionary<PvdId, Pvd> hashedCvds = HashValues(volumes, (cvd => cvd.PvdId));

                for (int i = 0; i < dataToFetch.Info.Count; i++)
                {
                    if (dataToFetch.Info[i].CvdId != null)
                    {
                        extractedData.Info[i].Cvd = SafeLookUpValue(hashedCvds, dataToFetch.Info[i].CvdId);
                        if (extractedData.Info[i].Cvd == null)
                        {
                            ClearFetchingResult(extractedData.Info[i], FetchingResult.CvdFetched);
                        }

                        // An entry that names its own container keeps whatever Device was set for
                        // it elsewhere; only CVD-only entries get a Device here.
                        if (dataToFetch.Info[i].ContainerId == null)
                        {
                            // When the CVD was not found, Device becomes null. That entry then
                            // loses both CvdFetched and DeviceFetched.
                            extractedData.Info[i].Device = (extractedData.Info[i].Cvd != null) ? extractedData.Info[i].Cvd.Container : null;
                            if (extractedData.Info[i].Device == null)
                            {
                                ClearFetchingResult(extractedData.Info[i], FetchingResult.DeviceFetched);
                            }
                        }
                    }
                }
            }
        }
    }
}
