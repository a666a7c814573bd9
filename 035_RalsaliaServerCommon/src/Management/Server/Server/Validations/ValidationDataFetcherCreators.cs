/*
 * Pairs each creator with the fetcher it builds; every CreateFetcher call returns a new fetcher
 * object. Creators that derive from DiskDataFetcherCreator build fetchers that read stored
 * objects, while those that derive from CalculatableDataFetcherCreator build fetchers such as the
 * plain-copy one, which works only from the input. Both layer creators reuse one generic fetcher
 * and differ only in the object type, the file name and the pair of flags they pass in.
 */
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Management.Server.Server.Validations.Fetchers;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations
{
    public class CvdDriverBundleDataFetcherCreator : DiskDataFetcherCreator
    {
        public override IDataFetcher CreateFetcher()
        {
            return new ValidationCvdDriverBundleDataFetcher();
        }
    }

    public class CertificateBundleDataFetcherCreator : DiskDataFetcherCreator
    {
        public override IDataFetcher CreateFetcher()
        {
            return new ValidationCertificateBundleDataFetcher();
        }
    }

    public class LayerMachineInventoryDataFetcherCreator : DiskDataFetcherCreator
    {
        public override IDataFetcher CreateFetcher()
        {
            // The type argument is the object that is read, the file name selects what is read for
            // each layer, and the two flags are the fetched and existence bits tied to that
            // object.
            return new LayerCvdObjectDataFetcher<MachineInventory>("machineInventory.xml", FetchingResult.LayersMachineInventoryFetched, ExistenceResult.LayersMachineInventoryExists);
        }
    }

    public class LayerDriverBundleFetcherCreator : DiskDataFetcherCreator
    {
        public override IDataFetcher CreateFetcher()
        {
            // The same generic fetcher as the machine inventory one, pointed at the driver bundle
            // file and at the driver bundle's own flags.
            return new LayerCvdObjectDataFetcher<DriverBundle>("driverBundle.xml", FetchingResult.LayerDriverBundleFetched, ExistenceResult.LayerDriverBundleExists);
        }
    }

    public class PlainCopyDataFetcherCreator : CalculatableDataFetcherCreator
    {
        public override IDataFetcher CreateFetcher()
        {
            // Sits under the calculatable base because the fetcher it builds only copies input
            // values into the output.
            return new ValidationPlainCopyableInfoDataFetcher();
        }
    }

    public class BaseLayerDriverBundleExistenceFetcherCreator : CalculatableDataFetcherCreator
    {
        public override IDataFetcher CreateFetcher()
        {
            return new ValidationBaseLayerDriverBundleExistenceFetcher();
        }
    }
}
