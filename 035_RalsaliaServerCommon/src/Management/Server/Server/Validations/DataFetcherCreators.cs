/*
 * Factories that create validation data fetchers, split by data source: database creators build
 * fetchers from an NHibernate session, and disk creators build them with no arguments. The shared
 * base class makes both CreateFetcher overloads throw NotImplementedException. Each concrete
 * creator overrides only the overload that fits its source, so calling the other overload throws.
 */
using NHibernate;
using Ralsalia.Server.Common.Management.Server.Server.Validations.Fetchers;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations
{
    /// <summary>
    /// Both overloads throw by default. Subclasses override the one their data source needs.
    /// </summary>
    public abstract class NotImplementedFetcherCreator : IDataFetcherCreator
    {
        public virtual IDataFetcher CreateFetcher()
        {
            throw new System.NotImplementedException();
        }

        public virtual IDataFetcher CreateFetcher(ISession session)
        {
            throw new System.NotImplementedException();
        }
    }

    /// <summary>
    /// Database creators override the session overload.
    /// </summary>
    public abstract class DbDataFetcherCreator : NotImplementedFetcherCreator
    {
    }

    /// <summary>
    /// Disk creators override the parameterless overload.
    /// </summary>
    public abstract class DiskDataFetcherCreator : NotImplementedFetcherCreator
    {
    }

    public abstract class CalculatableDataFetcherCreator : NotImplementedFetcherCreator
    {
    }

    //db fetchers

    public class ContainerDataFetcherCreator : DbDataFetcherCreator
    {
        public override IDataFetcher CreateFetcher(ISession session)
        {
            return new ValidationContainerDataFetcher(session);
        }
    }

    public class CvdDataFetcherCreator : DbDataFetcherCreator
    {
        public override IDataFetcher CreateFetcher(ISession session)
        {
            return new ValidationCvdDataFetcher(session);
        }
    }

    public class LayerDataFetcherCreator : DbDataFetcherCreator
    {
        /// <summary>
        /// Passed unchanged to every layer fetcher this creator builds.
        /// </summary>
        private readonly bool ignorePreviousState;

        public LayerDataFetcherCreator(bool ignorePreviousState)
        {
            this.ignorePreviousState = ignorePreviousState;
        }

        public override IDataFetcher CreateFetcher(ISession session)
        {
            return new ValidationLayerDataFetcher(session, this.ignorePreviousState);
        }
    }

    public class DriverStoreExistanceFetcherCreator : DbDataFetcherCreator
    {
        public override IDataFetcher CreateFetcher(ISession session)
        {
            return new ValidationDriverStoreExistanceFetcher(session);
        }
    }

    public class ProfileFetcherCreator : DbDataFetcherCreator
    {
        public override IDataFetcher CreateFetcher(ISession session)
        {
            return new ValidationProfileFetcher(session);
        }
    }

    public class DriversPerProfileFetcherCreator : DbDataFetcherCreator
    {
        public override IDataFetcher CreateFetcher(ISession session)
        {
            return new ValidationDriverPnPFetcher(session);
        }
    }

    /// <summary>
    /// Needs no session: the fetcher is created with no arguments, and the session overload still
    /// throws.
    /// </summary>
    public class ContainerMachineInventoryDataFetcherCreator : DiskDataFetcherCreator
    {
        public override IDataFetcher CreateFetcher()
        {
            return new ValidationContainerMachineInventoryDataFetcher();
        }
    }

    public class CvdMachineInventoryDataFetcherCreator : DiskDataFetcherCreator
    {
        public override IDataFetcher CreateFetcher()
        {
            return new ValidationCvdMachineInventoryDataFetcher();
        }
    }
}
