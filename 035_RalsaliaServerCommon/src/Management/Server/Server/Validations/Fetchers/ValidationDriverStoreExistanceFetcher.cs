/*
 * Sets one request-wide flag, DriverStoreExists, by asking the profile store within the given
 * session. It ignores the per-entry input entirely and writes no per-entry results.
 */
using NHibernate;
using Ralsalia.Server.Common.Stores;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Fetchers
{
    public class ValidationDriverStoreExistanceFetcher : MappedDataFetcher
    {
        private readonly ISession session;
        private readonly IProfileStore profileStore;

        public ValidationDriverStoreExistanceFetcher(ISession session)
        {
            this.session = session;
            this.profileStore = ManagementEnvironment.GetProfileStore();
        }

        protected override void InternalFetch(ValidationDataIn dataToFetch, ValidationDataOut extractedData)
        {
            extractedData.DriverStoreExists = profileStore.DriverStoreExists(session);
        }
    }
}
