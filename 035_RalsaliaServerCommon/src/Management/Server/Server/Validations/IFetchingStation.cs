/*
 * Declares the pieces that fetch data for validation. A factory hands out creators, one per kind
 * of data: containers, CVDs, layers, profiles, machine inventories, driver bundles and stores,
 * certificates and plain copies. Each creator builds a fetcher on its own or over a given
 * NHibernate session. The station runs the fetching for a list of validators against the input
 * data and returns the output data. FetchingResult records what was fetched.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Management.Server.Server.Validations.Fetchers;
using Ralsalia.Server.Common.Management.Server.Server.Validations.Validators;
using NHibernate;
using NHibernate.Linq;
using NHibernate.Transform;
using System.Collections;
using Ralsalia.Server.Common.Management.Server.Server.Security.Authentication;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations
{
    /// <summary>
    /// Each flag is one bit, so results OR together: CvdFetched | LayersFetched | FlowHasBi is 0x01
    /// | 0x04 | 0x80 = 0x85. The uint base leaves room for 32 flags.
    /// </summary>
    [Flags]
    public enum FetchingResult :uint
    {
        None = 0x00,
        CvdFetched = 0x01,
        DeviceFetched = 0x02,
        LayersFetched = 0x04,
        CvdMachineInventoryFetched = 0x08,
        DeviceMachineInventoryFetched = 0x10,
        LayersMachineInventoryFetched = 0x20,
        CertificateBundleFetched = 0x40,
        FlowHasBi = 0x80,
        LayerDriverBundleFetched = 0x100,
        CvdDriverBundleFetched = 0x200
    }

    public interface IDataFetcherCreator
    {
        IDataFetcher CreateFetcher();
        /// <summary>
        /// This overload takes the caller's NHibernate session for the fetcher to work with.
        /// </summary>
        IDataFetcher CreateFetcher(ISession session);
    }

    public interface IDataFetcherFactory
    {
        IDataFetcherCreator GetContainerFetcherCreator();
        IDataFetcherCreator GetCvdFetcherCreator();
        /// <summary>
        /// The layer creator alone takes an option, whether to ignore previous state.
        /// </summary>
        IDataFetcherCreator GetLayerFetcherCreator(bool ignorePreviousState);
        IDataFetcherCreator GetDriverStoreExistanceFetcherCreator();
        IDataFetcherCreator GetProfileFetcherCreator();
        IDataFetcherCreator GetContainerMachineInventoryFetcherCreator();
        IDataFetcherCreator GetCvdMachineInventoryFetcherCreator();
        IDataFetcherCreator GetCvdDriverBundleFetcherCreator();
        IDataFetcherCreator GetLayerMachineInventoryFetcherCreator();
        IDataFetcherCreator GetPlainCopyDataFetcherCreator();
        IDataFetcherCreator GetCertificateBundleFetcher();
        IDataFetcherCreator GetLayerDriverBundleFetcherCreator();
        IDataFetcherCreator GetDriversPerProfileFetcherCreator();
        IDataFetcherCreator GetBaseLayerDriverBundleExistenceFetcher();
    }
    
    public interface IFetchingStation
    {
        ValidationDataOut FetchData(IList<IValidator> validators, ValidationDataIn infos);
    }
}
