/*
 * Fills the Device of each validation entry that names a container. It gathers every non-null
 * ContainerId, loads all of those containers with one storage call inside the given NHibernate
 * session, and indexes the results by ContainerId. It then walks the input by position, so output
 * entry i always describes input entry i. Entries without a ContainerId are left untouched. When
 * no entry names a container, storage is not queried at all.
 */
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Database;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Fetchers
{
    public class ValidationContainerDataFetcher : MappedDataFetcher
    {
        private readonly ISession session;
        private readonly ICommonStorageOperations commonStorageOperations;

        public ValidationContainerDataFetcher(ISession session)
        {
            this.session = session;
            // The storage operations object is taken from the management environment when the
            // fetcher is built, so it cannot be swapped per fetch.
            this.commonStorageOperations = ManagementEnvironment.GetCommonStorageOperations();
        }

        protected override void InternalFetch(ValidationDataIn dataToFetch, ValidationDataOut extractedData)
        {
            IList<ContainerId> containerIds =
                dataToFetch.Info.Where(x => (x.ContainerId != null)).
                    Select(x => x.ContainerId).ToList();

            if (containerIds.Any())
            {
                IList<Container> containers = this.commonStorageOperations.GetContainersWithObjects(session, containerIds);
                IDictionary<ContainerId, Container> hashedDevices = HashValues(containers, (device => device.ContainerId));

                // Indexes both lists with the same i, so extractedData.Info must have at least as
                // many entries as dataToFetch.Info, in the same order.
                for (int i = 0; i < dataToFetch.Info.Count; i++)
                {
                    if (dataToFetch.Info[i].ContainerId != null)
                    {
                        extractedData.Info[i].Device = SafeLookUpValue(hashedDevices, dataToFetch.Info[i].ContainerId);
                        // A container that was asked for but not returned leaves Device null, and
                        // that entry alone loses its DeviceFetched flag.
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
