/*
 * Shows a simple paged list of assigned device containers with a fixed default column set.
 * OnInitialize sets the id sort, lets the base view initialize, then calls the overridable
 * DoOnInitialize, which creates the containers query, wraps it in a paging model and returns a
 * SimpleDeviceListPresenter. GetContainerQuery exposes that same query to callers.
 */
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Management.ClientCommon;
using Management.ClientCommon.Domain;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Ralsalia.Management.ClientLogic.Presentation;
using Timer = System.Windows.Forms.Timer;

namespace Ralsalia.Management.ClientLogic.Views
{
    public class SimpleDeviceListView : SimpleListView<ContainerInfo>, ISimpleDeviceListView
    {
        private readonly IList<ColumnInfo> defaultColumns;

        // Query objects which are created within OnInitialize()
        protected IDomainQuery<ContainerInfo, ContainerId> containersQuery;

        protected override IList<ColumnInfo> DefaultColumns
        {
            get { return defaultColumns; }
        }

        public SimpleDeviceListView()
        {
            // Sizes here override the column defaults; the OS license column keeps its own size.
            defaultColumns = new List<ColumnInfo>
            {
                new DeviceListView.IdColumn {Size = 50},
                new DeviceListView.NameColumn(true) {Size = 100},
                new DeviceListView.UserNameColumn(true) {Size = 120},
                new DeviceListView.SerialNumberColumn(true) {Size = 100},
                new DeviceListView.AgnColumn(false) {Size = 100},
                new DeviceListView.VendorColumn(true) {Size = 100},
                new DeviceListView.ModelNameColumn(true) {Size = 100},
                new DeviceListView.OsColumn(true) {Size = 100},
                new DeviceListView.OsLicenseColumn(true),
                new DeviceListView.LaptopColumn(true) {Size = 100}
            };
        }

        public override IPresenter OnInitialize()
        {
            // Default sort is by device id, set ahead of base initialization.
            DefaultSortBy = new DeviceListView.IdColumn().SortProperty;

            base.OnInitialize();

            // Subclasses overriding DoOnInitialize can build a different query, model and
            // presenter while keeping this sort setup.
            return DoOnInitialize();
        }

        public IDomainQuery<ContainerInfo, ContainerId> GetContainerQuery()
        {
            return containersQuery;
        }

        protected virtual IPresenter DoOnInitialize()
        {
            // Only containers of type Assigned are queried.
            containersQuery = SnapIn.ManagementApi(ViewEnvironment.ServerIP).CreateContainersQuery(ContainerType.Assigned);
            var model = new PagingModel<ContainerInfo, ContainerId>(
                containersQuery,
                PageProperties,
                new ContainerInfoIdentityComparer(),
                new ContainerInfoContentComparer(this),
                new ContainerIdentityExtractor(),
                new ReflectionObjectCopier<ContainerInfo>()
            );

            // A new WinForms Timer is passed to the presenter for each view instance.
            return new SimpleDeviceListPresenter(this, model, new Timer());
        }
    }
}
