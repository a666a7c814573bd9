/*
 * Shows devices whose containers are rejected, using a fixed column set and a paging model over
 * the server's rejected-container query. A Remove command is added only for users with the
 * RemoveDevice permission. While present, it is enabled whenever at least one row is selected and
 * raises RemoveAction with the whole selection. The system-report and properties actions are added
 * for every user.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Management.Common;


namespace Ralsalia.Management.ClientLogic.Views
{
    public class RejectedListView : DeviceListView, IRejectedListView
    {
        public RejectedListView()
            : base(CreateDefaultColumns())
        {            
        }
        
        /// <summary>
        /// Returns a new list on each call, so each view instance gets its own column objects.
        /// </summary>
        private static IList<ColumnInfo> CreateDefaultColumns()
        {
            return new List<ColumnInfo>
                {
                    new IdColumn(),
                    new NameColumn(true),
                    new UserNameColumn(true),
                    new ConnectedColumn(true),
                    new BuildVersionColumn(true),
                    new VendorColumn(true),
                    new VersionColumn(true),
                    new ModelNameColumn(true),
                    new SerialNumberColumn(true),
                    new GuidColumn(true),
                    new AgnColumn(false),
                    new OperationTimeColumn(ElementProperties.CONTAINER_REJECTED_SINCE_TIME, false),
                    new ConnectedTimeColumn(false),
                    new HALColumn(false),
                    new OsColumn(false),
                    new OsLicenseColumn(false),
                    new LaptopColumn(false),
                };
        }

        /// <summary>
        /// Null when the user lacks RemoveDevice permission, so the selection handler checks it
        /// before use.
        /// </summary>
        private IClientAction deleteAction;

        private Action<IList<ContainerInfo>> deleteActionEvent;
        public event Action<IList<ContainerInfo>> RemoveAction
        {
            add { ThreadsafeEvents.AddThreadsafe(ref deleteActionEvent, value); }
            remove { ThreadsafeEvents.RemoveThreadsafe(ref deleteActionEvent, value); }
        }
        
        /// <summary>
        /// The delete flag is set before the base handler runs: any selection enables it and an
        /// empty selection disables it.
        /// </summary>
        protected override void OnSelectionChanged()
        {
            if (deleteAction != null)
                deleteAction.Enabled = GetSelectedDomainObjects().Count > 0;
            
            base.OnSelectionChanged();
        }

        /// <summary>
        /// Passes the full selected list, so several containers can be removed in one request.
        /// </summary>
        private void OnRemoveAction()
        {
            if (deleteActionEvent != null)
                deleteActionEvent(GetSelectedDomainObjects());
        }

        /// <summary>
        /// DefaultSortBy is assigned before base.OnInitialize so the ID ordering is in place when
        /// the base setup runs.
        /// </summary>
        public override IPresenter OnInitialize()
        {
            DefaultSortBy = new IdColumn().SortProperty;
            base.OnInitialize();

            // Queries only containers of type Rejected. Rows are matched by their ContainerId and
            // copied by reflection when refreshed.
            var containerPagingModel = new PagingModel<ContainerInfo, ContainerId>(
              SnapIn.ManagementApi(ViewEnvironment.ServerIP).CreateContainersQuery(ContainerType.Rejected),
              PageProperties,
              new ContainerInfoIdentityComparer(),
              new ContainerInfoContentComparer(this),
              new ContainerIdentityExtractor(),
              new ReflectionObjectCopier<ContainerInfo>());

            var presenter = new RejectedListPresenter(this, containerPagingModel, SnapIn.ManagementApi(ViewEnvironment.ServerIP), new Timer());

            if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.RemoveDevice))
            {
                deleteAction = AddListViewItemContextMenuAndToolbarAction(ManagementStrings.Remove(), OnRemoveAction, ToolbarIcon.Delete);
            }

            // These two actions are added regardless of the RemoveDevice permission.
            AddSysReportAction();
            InitializePropertiesAction();
            return presenter;
        }
    }
}
