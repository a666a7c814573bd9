/*
 * Lists assigned containers as a device table. It sets up default columns and sorts by the ID
 * column unless told otherwise. On initialization it builds a paging model over a containers query
 * and gives that model to a SimpleDeviceListPresenter together with a new timer. The query built
 * there is kept in a field and exposed through GetContainerQuery, so it exists only after
 * OnInitialize has run. DoOnInitialize is virtual, so a subclass can replace how the query, model
 * and presenter are built.
 */
namespace Ralsalia.Management.ClientLogic.Views
{
    using global::Management.ClientCommon;
    using global::Management.ClientCommon.Domain;
    using global::Management.ClientCommon.Presenters;
    using global::Management.ClientCommon.Views;
    using Presentation;
    using System.Collections.Generic;
    using System.Windows.Forms;
    using Ralsalia.Common;
    using Ralsalia.Common.SerializedObjects;

    public class SimpleDriversDeviceListView : SimpleListView<ContainerInfo>, ISimpleDeviceListView
    {
        /// <summary>
        /// Ten columns in display order; each except the OS license column gets an explicit width,
        /// and the ID column is the narrowest at 50.
        /// </summary>
        private readonly IList<ColumnInfo> defaultColumns = new List<ColumnInfo>
                                                                {
                                                                    new DeviceListView.IdColumn { Size = 50 },
                                                                    new DeviceListView.NameColumn(true) { Size = 100 },
                                                                    new DeviceListView.OsColumn(true) { Size = 100 },
                                                                    new DeviceListView.OsLicenseColumn(true),
                                                                    new DeviceListView.VendorColumn(true) { Size = 100 },
                                                                    new DeviceListView.ModelNameColumn(true) { Size = 100 },
                                                                    new DeviceListView.VersionColumn(true) { Size = 100 },
                                                                    new DeviceListView.SerialNumberColumn(true) { Size = 100 },
                                                                    new DeviceListView.BiosVerColumn(true) { Size = 100 },
                                                                    new DeviceListView.AgnColumn(false) { Size = 100 }
                                                                };

        /// <summary>
        /// Null until DoOnInitialize runs, so GetContainerQuery returns null when called before
        /// initialization.
        /// </summary>
        private IDomainQuery<ContainerInfo, ContainerId> containersQuery;

        public SimpleDriversDeviceListView()
        {
        }

        protected override IList<ColumnInfo> DefaultColumns
        {
            get
            {
                return this.defaultColumns;
            }
        }

        public override IPresenter OnInitialize()
        {
            // The default sort is assigned before the base initialization runs, so it is already
            // set during that step; a fresh IdColumn is created only to read its sort property.
            this.DefaultSortBy = new DeviceListView.IdColumn().SortProperty;
            base.OnInitialize();
            return this.DoOnInitialize();
        }

        public IDomainQuery<ContainerInfo, ContainerId> GetContainerQuery()
        {
            return this.containersQuery;
        }

        protected virtual IPresenter DoOnInitialize()
        {
            // Only assigned containers are queried, against the server chosen in the current
            // view environment.
            this.containersQuery =
                    this.SnapIn.ManagementApi(ViewEnvironment.ServerIP).CreateContainersQuery(ContainerType.Assigned);
            // Pairs the stored query with the page settings, identity and content comparers, an ID
            // extractor and a reflection-based copier; the content comparer is given this view.
            var domainModel = new PagingModel<ContainerInfo, ContainerId>(
                this.containersQuery,
                this.PageProperties,
                new ContainerInfoIdentityComparer(),
                new ContainerInfoContentComparer(this),
                new ContainerIdentityExtractor(),
                new ReflectionObjectCopier<ContainerInfo>());

            // The presenter built here is what OnInitialize returns to its caller.
            return new SimpleDeviceListPresenter(this, domainModel, new Timer());
        }
    }
}
