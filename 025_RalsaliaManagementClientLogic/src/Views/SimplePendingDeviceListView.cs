/*
 * Two device list views over pending containers, and both build their presenter in DoOnInitialize.
 * Each sets PageProperties.ApplicationFilter on the pending-state property and assigns the
 * inherited containersQuery to the API's pending-container query. That query is wrapped in a
 * PagingModel keyed by ContainerId, which goes to a SimpleDeviceListPresenter with a new WinForms
 * timer. The two filters split the pending containers: one view shows every state except pending
 * CVD creation and pending restore, and the other shows only pending restore.
 */
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Views
{
    public class SimplePendingDeviceListView : SimpleDeviceListView
    {
        protected override IPresenter DoOnInitialize()
        {
            // Both conditions must hold, so a container in either state is hidden; a
            // PendingRestore container, for example, fails filter2 and appears only in the restore
            // view below.
            var filter1 = new FilterDescription(ElementProperties.CONTAINER_PENDING_STATE,
                                                                        QueryFilterOperator.Neq,
                                                                        (int)PendingState.PendingCvdCreation);

            var filter2 = new FilterDescription(ElementProperties.CONTAINER_PENDING_STATE,
                                                QueryFilterOperator.Neq,
                                                (int)PendingState.PendingRestore);

            // The filter is set directly on PageProperties, not through DefaultApplicationFilter,
            // before the paging model reads it.
            PageProperties.ApplicationFilter = FilterExpressions.And(filter1, filter2);

            containersQuery = SnapIn.ManagementApi(ViewEnvironment.ServerIP).CreateContainersQuery(ContainerType.Pending);
            var pagingManager = new PagingModel<ContainerInfo, ContainerId>(containersQuery, PageProperties,
                                                                              new ContainerInfoIdentityComparer(),
                                                                              new ContainerInfoContentComparer(this),
                                                                              new ContainerIdentityExtractor(),
                                                                              new ReflectionObjectCopier<ContainerInfo>());
            return new SimpleDeviceListPresenter(this, pagingManager, new System.Windows.Forms.Timer());
        }
    }

    public class SimplePendingRestoreDeviceListView : SimplePendingDeviceListView
    {
        /// <summary>
        /// Replaces the parent's method without calling it, so none of the parent's exclusion
        /// filters apply here.
        /// </summary>
        protected override IPresenter DoOnInitialize()
        {
            // Only this view sets a sort, taken from the device ID column's sort property.
            DefaultSortBy = new DeviceListView.IdColumn().SortProperty;
            PageProperties.ApplicationFilter = FilterExpressions.And(new FilterDescription(ElementProperties.CONTAINER_PENDING_STATE,
                                                                        QueryFilterOperator.Eq,
                                                                        (int)PendingState.PendingRestore));

            containersQuery = SnapIn.ManagementApi(ViewEnvironment.ServerIP).CreateContainersQuery(ContainerType.Pending);
            var pagingManager = new PagingModel<ContainerInfo, ContainerId>(containersQuery, PageProperties,
                                                                              new ContainerInfoIdentityComparer(),
                                                                              new ContainerInfoContentComparer(this),
                                                                              new ContainerIdentityExtractor(),
                                                                              new ReflectionObjectCopier<ContainerInfo>());
            return new SimpleDeviceListPresenter(this, pagingManager, new System.Windows.Forms.Timer());
        }
    }
}
