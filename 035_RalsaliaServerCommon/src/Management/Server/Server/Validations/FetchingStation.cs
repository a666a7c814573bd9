/*
 * Works out which data fetchers a set of validators needs, then runs them to fill one
 * ValidationDataOut. FetchData first checks the input. It then turns the validators' DataNeeded
 * flags into three lists of fetcher creators: database, disk and calculated. It runs the database
 * fetchers in one storage update session, then the disk fetchers, then the calculated ones, and
 * each writes into the same output object in that order. The three lists are instance fields that
 * FetchData fills.
 */
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Management.Server.Server.Validations.Validators;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations
{
    public class FetchingStation : IFetchingStation
    {
        /// <summary>
        /// Creators are kept in the order they were added, which is the order their fetchers run
        /// within each stage.
        /// </summary>
        private readonly IList<IDataFetcherCreator> dbDataFetchers = new List<IDataFetcherCreator>();
        private readonly IList<IDataFetcherCreator> diskDataFetchers = new List<IDataFetcherCreator>();
        private readonly IList<IDataFetcherCreator> calculatableDataFetchers = new List<IDataFetcherCreator>();

        /// <summary>
        /// Fills all three lists from the validators; ignorePreviousLayers reaches only the layer
        /// fetcher.
        /// </summary>
        private void PrepareDataFetchers(IList<IValidator> validators, bool ignorePreviousLayers)
        {
            // Get the fetchers' factory.
            var factory = ManagementEnvironment.GetDataFetcherFactory();

            // Create the list of fetch provisions.
            CreateDatabaseBasedFetchers(validators, factory, ignorePreviousLayers);
            CreateDiskBasedFetchers(validators, factory);
            CreateCalculatableFetchers(validators, factory);
        }

        /// <summary>
        /// Container, Cvd and layer fetchers are always added. Driver-store existence is added when
        /// profiles are needed. A per-PnP need takes precedence and brings the drivers-per-profile
        /// fetcher; otherwise the plain profile fetcher is added, never both.
        /// </summary>
        private void CreateDatabaseBasedFetchers(IList<IValidator> validators, IDataFetcherFactory fetcherFactory, bool ignorePreviousLayers)
        {
            dbDataFetchers.Add(fetcherFactory.GetContainerFetcherCreator());
            dbDataFetchers.Add(fetcherFactory.GetCvdFetcherCreator());
            dbDataFetchers.Add(fetcherFactory.GetLayerFetcherCreator(ignorePreviousLayers));

            if (DataNeeded(validators, NeededDataFlags.NeedProfilesPerPnp))
            {
                dbDataFetchers.Add(fetcherFactory.GetDriverStoreExistanceFetcherCreator());
                dbDataFetchers.Add(fetcherFactory.GetDriversPerProfileFetcherCreator());
            }
            else if (DataNeeded(validators, NeededDataFlags.NeedProfiles))
            {
                dbDataFetchers.Add(fetcherFactory.GetDriverStoreExistanceFetcherCreator());
                dbDataFetchers.Add(fetcherFactory.GetProfileFetcherCreator());
            }
        }

        /// <summary>
        /// True when at least one validator asks for every bit of flag; an empty validator list
        /// gives false.
        /// </summary>
        private bool DataNeeded(IList<IValidator> validators, NeededDataFlags flag)
        {
            return validators.Any(x => (x.DataNeeded & flag) == flag);
        }

        /// <summary>
        /// Virtual, so a subclass can choose its own disk fetchers.
        /// </summary>
        protected virtual void CreateDiskBasedFetchers(IList<IValidator> validators, IDataFetcherFactory fetcherFactory)
        {
            // A need for layer or Cvd machine inventory also brings in the container machine
            // inventory fetcher further down.
            var shouldAddContainerMachineInventoryFetcher = false;

            if (validators.Any(x => (x.DataNeeded & NeededDataFlags.NeedLayersMachineInventory) == NeededDataFlags.NeedLayersMachineInventory))
            {
                shouldAddContainerMachineInventoryFetcher = true;
                diskDataFetchers.Add(fetcherFactory.GetLayerMachineInventoryFetcherCreator());
            }

            if (validators.Any(x => (x.DataNeeded & NeededDataFlags.NeedCvdMachineInventory) == NeededDataFlags.NeedCvdMachineInventory))
            {
                shouldAddContainerMachineInventoryFetcher = true;
                diskDataFetchers.Add(fetcherFactory.GetCvdMachineInventoryFetcherCreator());
            }

            if (validators.Any(x => (x.DataNeeded & NeededDataFlags.NeedCvdDriverBundle) == NeededDataFlags.NeedCvdDriverBundle))
            {
                diskDataFetchers.Add(fetcherFactory.GetCvdDriverBundleFetcherCreator());
            }

            if (validators.Any(x => (x.DataNeeded & NeededDataFlags.NeedLayersDriverBundle) == NeededDataFlags.NeedLayersDriverBundle))
            {
                diskDataFetchers.Add(fetcherFactory.GetLayerDriverBundleFetcherCreator());
            }

            // Added at most once, e.g. needing both layer and Cvd inventory still yields a single
            // container inventory fetcher, placed after the bundle fetchers.
            if (shouldAddContainerMachineInventoryFetcher || validators.Any(x => (x.DataNeeded & NeededDataFlags.NeedDeviceMachineInventory) == NeededDataFlags.NeedDeviceMachineInventory))
            {
                diskDataFetchers.Add(fetcherFactory.GetContainerMachineInventoryFetcherCreator());
            }

            if (validators.Any(x => (x.DataNeeded & NeededDataFlags.NeedCertificateBundle) == NeededDataFlags.NeedCertificateBundle))
            {
                diskDataFetchers.Add(fetcherFactory.GetCertificateBundleFetcher());
            }
        }

        private void CreateCalculatableFetchers(IEnumerable<IValidator> validators, IDataFetcherFactory fetcherFactory)
        {
            // The plain copy fetcher is always added first, so it runs before any other calculated
            // fetcher.
            calculatableDataFetchers.Add(fetcherFactory.GetPlainCopyDataFetcherCreator());

            // Same flag that adds the layer driver bundle disk fetcher; this calculated fetcher
            // runs after all disk fetchers.
            if (validators.Any(x => (x.DataNeeded & NeededDataFlags.NeedLayersDriverBundle) == NeededDataFlags.NeedLayersDriverBundle))
            {
                calculatableDataFetchers.Add(fetcherFactory.GetBaseLayerDriverBundleExistenceFetcher());
            }
        }

        public ValidationDataOut FetchData(IList<IValidator> validators, ValidationDataIn infos)
        {
            // Checked before preparing fetchers, so a null request throws before any fetcher is
            // added.
            VerifyAcceptableInput(infos);

            PrepareDataFetchers(validators, infos.IgnorePreviousAppLayers);

            // One empty ValidationDataInfo per requested entry before any fetcher runs, e.g. three
            // entries in infos.Info give three slots.
            var fetchedData = new ValidationDataOut { Info = Enumerable.Range(0, infos.Info.Count).Select(x => new ValidationDataInfo()).ToList() };

            // All database fetchers are created from the same session object and run inside this
            // single update.
            ManagementEnvironment.Storage.RunUpdate(session =>
            {
                foreach (var creator in dbDataFetchers)
                {
                    var fetcher = creator.CreateFetcher(session);
                    fetcher.Fetch(infos, fetchedData);
                }
            });

            // Disk and calculated creators build fetchers without a session and run outside the
            // storage update.
            foreach (var creator in diskDataFetchers)
            {
                var fetcher = creator.CreateFetcher();
                fetcher.Fetch(infos, fetchedData);
            }

            foreach (var creator in calculatableDataFetchers)
            {
                var fetcher = creator.CreateFetcher();
                fetcher.Fetch(infos, fetchedData);
            }

            return fetchedData;
        }

        private static void VerifyAcceptableInput(ValidationDataIn infos)
        {
            // Only null is rejected; an empty Info list passes and gives an output with no
            // entries.
            if(infos == null || infos.Info == null)
            {
                throw new Fetchers.UnableToFetchDataException("Wrong number of requested pieces of information passed for validation");
            }
        }
    }
}
