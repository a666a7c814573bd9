/*
 * Hands out the creators that build validation data fetchers, one getter per kind of data.
 * Thirteen of the fourteen getters return a static creator built once when the type is first used,
 * so every factory instance and every caller receives the same creator object for a given kind.
 * Only the layer getter builds a new creator on each call, because that creator carries the
 * caller's ignorePreviousState choice. Callers pick a creator here and call CreateFetcher on it to
 * obtain the fetcher that fills a ValidationDataOut.
 */
namespace Ralsalia.Server.Common.Management.Server.Server.Validations
{
    public class DataFetcherFactory : IDataFetcherFactory
    {
        /// <summary>
        /// Because these fields are static, each creator is shared by all DataFetcherFactory
        /// instances, so any state a creator kept would be visible to every caller.
        /// </summary>
        private static readonly IDataFetcherCreator containerFetcherCreator = new ContainerDataFetcherCreator();
        private static readonly IDataFetcherCreator cvdFetcherCreator = new CvdDataFetcherCreator();
        private static readonly IDataFetcherCreator driverStoreExistanceFetcherCreator = new DriverStoreExistanceFetcherCreator();
        private static readonly IDataFetcherCreator profileFetcherCreator = new ProfileFetcherCreator();
        private static readonly IDataFetcherCreator containerMachineInventoryFetcherCreator = new ContainerMachineInventoryDataFetcherCreator();
        private static readonly IDataFetcherCreator cvdMachineInventoryFetcherCreator = new CvdMachineInventoryDataFetcherCreator();
        private static readonly IDataFetcherCreator cvdDriverBundleFetcherCreator = new CvdDriverBundleDataFetcherCreator();
        private static readonly IDataFetcherCreator layerMachineInventoryFetcherCreator = new LayerMachineInventoryDataFetcherCreator();
        private static readonly IDataFetcherCreator layerDriverBundleFetcherCreator = new LayerDriverBundleFetcherCreator();
        private static readonly IDataFetcherCreator plainCopyDataFetcherCreator = new PlainCopyDataFetcherCreator();
        private static readonly IDataFetcherCreator certificateBundleFetcherCreator = new CertificateBundleDataFetcherCreator();
        private static readonly IDataFetcherCreator driversPerProfileFetcherCreator = new DriversPerProfileFetcherCreator();
        private static readonly IDataFetcherCreator baseLayerDriverBundleExistenceFetcherCreator = new BaseLayerDriverBundleExistenceFetcherCreator();

        public IDataFetcherCreator GetContainerFetcherCreator()
        {
            return containerFetcherCreator;
        }

        public IDataFetcherCreator GetCvdFetcherCreator()
        {
            return cvdFetcherCreator;
        }

        /// <summary>
        /// Not cached like the others, since the flag differs between calls. Two calls with the
        /// same flag still return two distinct creator objects.
        /// </summary>
        public IDataFetcherCreator GetLayerFetcherCreator(bool ignorePreviousState)
        {
            return new LayerDataFetcherCreator(ignorePreviousState);
        }

        public IDataFetcherCreator GetDriverStoreExistanceFetcherCreator()
        {
            return driverStoreExistanceFetcherCreator;
        }

        public IDataFetcherCreator GetProfileFetcherCreator()
        {
            return profileFetcherCreator;
        }

        public IDataFetcherCreator GetContainerMachineInventoryFetcherCreator()
        {
            return containerMachineInventoryFetcherCreator;
        }

        public IDataFetcherCreator GetCvdMachineInventoryFetcherCreator()
        {
            return cvdMachineInventoryFetcherCreator;
        }

        public IDataFetcherCreator GetCvdDriverBundleFetcherCreator()
        {
            return cvdDriverBundleFetcherCreator;
        }

        public IDataFetcherCreator GetLayerMachineInventoryFetcherCreator()
        {
            return layerMachineInventoryFetcherCreator;
        }

        public IDataFetcherCreator GetLayerDriverBundleFetcherCreator()
        {
            return layerDriverBundleFetcherCreator;
        }

        public IDataFetcherCreator GetDriversPerProfileFetcherCreator()
        {
            return driversPerProfileFetcherCreator;
        }

        public IDataFetcherCreator GetPlainCopyDataFetcherCreator()
        {
            return plainCopyDataFetcherCreator;
        }

        /// <summary>
        /// Despite its name ending in Fetcher, this returns the shared creator, the same as the
        /// other getters.
        /// </summary>
        public IDataFetcherCreator GetCertificateBundleFetcher()
        {
            return certificateBundleFetcherCreator;
        }

        /// <summary>
        /// Also returns a shared creator rather than a fetcher; the caller must still call
        /// CreateFetcher on it.
        /// </summary>
        public IDataFetcherCreator GetBaseLayerDriverBundleExistenceFetcher()
        {
            return baseLayerDriverBundleExistenceFetcherCreator;
        }
    }
}
