/*
 * Sets up a list view of archived CVD records. On initialization it fills the default column set,
 * builds a paging model over the server's archived-CVD query, and adds context-menu and toolbar
 * actions allowed by the user's permissions. It then returns a presenter that drives the view.
 * Later, selection changes enable or disable those actions by how many rows are selected.
 * Un-archiving is passed to subscribers of an event, together with the first selected record.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Management.ClientLogic.Views;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Views
{
    public class ArchiveCVDListView : CVDListViewBase, IArchiveCVDListView
    {
        /// <summary>
        /// Column showing each record's Reference value as text.
        /// </summary>
        [Serializable]
        public class ReferenceColumn : GenericColumnInfo<ManagementCvdInfo>
        {
            /// <summary>
            /// Width 120; the caller decides whether the column starts visible.
            /// </summary>
            public ReferenceColumn(bool visible) : base(ElementProperties.CVD_IS_REFERENCE, 120, visible)
            {
            }

            protected override string InnerCalculatePresentedString(ManagementCvdInfo item)
            {
                return item.Reference.ToString();
            }

            /// <summary>
            /// The copy carries over visibility, display name and size.
            /// </summary>
            public override ColumnInfo Clone()
            {
                var cci = new ReferenceColumn(Visible)
                {
                    DisplayName = DisplayName,
                    Size = Size
                };
                return cci;
            }
        }

        /// <summary>
        /// Starts empty and is filled only in OnInitialize, so DefaultColumns has no entries before
        /// that call.
        /// </summary>
        private readonly IList<ColumnInfo> thisDefaultColumns = new List<ColumnInfo>();

        protected override IList<ColumnInfo> DefaultColumns
        {
            get { return thisDefaultColumns; }
        }

        /// <summary>
        /// Gives the singular or plural noun used in messages about the selection.
        /// </summary>
        protected override string GetTypeName(bool isMultiple)
        {
            return (isMultiple ? "CVDs" : "CVD");
        }

        public override bool ShowConfirmActionMessage()
        {
            var selectedCvDs = GetSelectedDomainObjects();
            // Expects at least one selected record, since the first one's name is shown along with
            // the total count.
            return ShowConfirmDeleteMessage(selectedCvDs[0].Name, selectedCvDs.Count, null);
        }

        public override IPresenter OnInitialize()
        {
            // Columns built with true start visible; those built with false are available but
            // hidden at first.
            thisDefaultColumns.Add(new IdColumn());
            thisDefaultColumns.Add(new NameColumn(true));
            thisDefaultColumns.Add(new CvdUserNameColumn(true));
            thisDefaultColumns.Add(new CvdAssignDateColumn(true));
            thisDefaultColumns.Add(new CvdArchiveDateColumn(true));
            thisDefaultColumns.Add(new PolicyColumn(true));
            thisDefaultColumns.Add(new ActualBIColumn(true));
            thisDefaultColumns.Add(new SizeColumn(true));
            thisDefaultColumns.Add(new UploadTimeColumn(false));
            thisDefaultColumns.Add(new ComplianceColumn(false));
            thisDefaultColumns.Add(new MachineVersionColumn(false));
            thisDefaultColumns.Add(new FileCountColumn(false));
            thisDefaultColumns.Add(new DeviceOsColumn(false));
            thisDefaultColumns.Add(new OsLicenseColumn(false));
            thisDefaultColumns.Add(new VolumeColumn(false, false));
            thisDefaultColumns.Add(new ReferenceColumn(true));
            thisDefaultColumns.Add(new CommentColumn(true));
            // A new IdColumn is created only to read its sort property for the default sort.
            DefaultSortBy = new IdColumn().SortProperty;

            base.OnInitialize();

            // The paging model joins the archived-CVD query and page settings with comparers for
            // identity and content, an id extractor and a reflection-based copier; the content
            // comparer is given this view.
            var providerModel =
                new PagingModel<ManagementCvdInfo, PvdId>(
                    SnapIn.ManagementApi(ViewEnvironment.ServerIP).CreateArchivedCVDsQuery(), PageProperties,
                    new ManagementCvdInfoIdentityComparer(), new ManagementCvdInfoContentComparer(this),
                    new ManagementCvdIdentityExtractor(), new ReflectionObjectCopier<ManagementCvdInfo>());

            // Each gated action is created only when the permission holds; otherwise its field
            // stays null, which is why OnSelectionChanged checks for null.
            if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.DeleteCvd))
            {
                deleteAction = AddListViewItemContextMenuAndToolbarAction(ManagementStrings.DeleteFromInventory(), (OnRemoveAction), 
                    ToolbarIcon.Delete);
            }
            if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.ArchiveCvd))
            {
                archiveAction = AddListViewItemContextMenuAction(ManagementStrings.UnArchive() + "...", (OnUnArchiveAction));
            }
            if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.MoveCvd))
            {
                // The move action is not stored, so selection changes never enable or disable it.
                AddListViewItemContextMenuAction(ManagementStrings.MoveToADifferentVolumeDots(), (OnMoveAction));
            }
            AddSelectionActionSeparator();

            // History needs two permissions: viewing CVDs and viewing transactions.
            if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.ViewCvds) && UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.ViewTransactions))
            {
                historyAction = AddListViewItemContextMenuAction(ManagementStrings.ViewHistory(), (OnViewHistoryAction));
            }

            // Properties is added for every user, with no permission check.
            propertyAction = AddListViewItemContextMenuAndToolbarAction(ManagementStrings.Properties(), (OnShowPropertiesAction),
                                                                        ToolbarIcon.Props);

            // The presenter gets the management API for the same server and a new WinForms timer.
            return new ArchiveCvdListPresenter(this, SnapIn.ManagementApi(ViewEnvironment.ServerIP), providerModel,
                                        new System.Windows.Forms.Timer());
        }
        protected override void OnSelectionChanged()
        {
            base.OnSelectionChanged();
            var selectedCVs = GetSelectedDomainObjects();
            // Delete works on any non-empty selection; properties, history and un-archive need
            // exactly one record. With two rows selected, only delete is enabled.
            if (deleteAction != null) deleteAction.Enabled = selectedCVs.Count > 0;
            var selectedItemsLegal = selectedCVs.Count == 1;
            if (propertyAction != null) propertyAction.Enabled = selectedItemsLegal;
            if (historyAction != null) historyAction.Enabled = selectedItemsLegal;
            // The && stops before selectedCVs[0] is read unless exactly one record is selected; a
            // record marked ImageManagementOnly cannot be un-archived.
            if (archiveAction != null) archiveAction.Enabled = selectedItemsLegal && !selectedCVs[0].ImageManagementOnly;
        }

        private IClientAction propertyAction;
        private IClientAction deleteAction;
        private IClientAction historyAction;
        private IClientAction archiveAction;


        /// <summary>
        /// Raised with the first selected record; nothing happens when there are no subscribers.
        /// </summary>
        public event Action<ManagementCvdInfo> UnArchiveAction;
        private void OnUnArchiveAction()
        {
            if (UnArchiveAction != null)
                UnArchiveAction(GetSelectedDomainObjects()[0]);
        }
    }
}
