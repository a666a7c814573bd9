/*
 * Lists the server's policies in a paged view and adds add, properties, delete and update commands
 * according to the user's permissions. OnInitialize builds a paging model over the policies query
 * and a PoliciesListPresenter. It keeps the delete and properties actions so that
 * OnSelectionChanged can enable them only while something is selected. Editing is allowed only
 * with the EditPolicy permission.
 */
namespace Ralsalia.Management.ClientLogic.Views
{
	using global::Management.ClientCommon;
	using global::Management.ClientCommon.Presenters;
	using global::Management.ClientCommon.Views;

	using Ralsalia.Common;
	using Ralsalia.Management.ClientLogic.Presentation;
    using System.Windows.Forms;

    using Ralsalia.Management.Common;
	using System.Collections.Generic;

    public class PolicyListView : PolicyListViewBase
    {
        #region IPolicyListView Members

        /// <summary>
        /// Returned by the DefaultColumns override, and each view instance gets its own list.
        /// </summary>
        private readonly IList<ColumnInfo> defaultColumns = new List<ColumnInfo>
	        {
		        new IdColumn(),
		        new NameColumn(),
		        new VersionColumn(),
		        new DateColumn(),
		        new DescriptionColumn(),
		        new NumCVDsColumn()
	        };

	    private IClientAction removeAction;
	    private IClientAction propertiesAction;

	    public override IPresenter OnInitialize()
        {
            DefaultSortBy = (new IdColumn()).SortProperty;
            base.OnInitialize();
	        var model = new PagingModel<PolicyInfo, int>(SnapIn.ManagementApi(ViewEnvironment.ServerIP).CreatePoliciesQuery(),
	            this.PageProperties, new PolicyInfoIdentityComparer(),
	            new PolicyInfoContentComparer(this), new PolicyInfoIdentityExtractor(),
	            new ReflectionObjectCopier<PolicyInfo>());
	        // Unlike the pending view, this presenter gets a new Timer of its own rather than the
	        // tree update timer.
	        var result = new PoliciesListPresenter(this, SnapIn.ManagementApi(ViewEnvironment.ServerIP), model, new Timer());

	        if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.AddPolicy))
	        {
	            // create our specialized action the "new"-style way
	            AddTreeViewNodeAndToolbarAction(ManagementStrings.AddCvdPolicy() + "...", ManagementStrings.AddCvdPolicy(),
	                OnAddPolicyAction, ToolbarIcon.Add);
                
                AddTreeViewActionSeparator(1);
			}

	        // Properties is added for every user, while delete requires DeletePolicy.
	        propertiesAction = AddListViewItemContextMenuAction(ManagementStrings.Properties(), OnShowPolicyAction);

	        if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.DeletePolicy))
	        {
	            removeAction = AddListViewItemContextMenuAndToolbarAction(ManagementStrings.Delete(), OnRemoveAction,
	                ToolbarIcon.Delete);
	        }

	        if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.AssignPolicy))
	        {
	            AddSelectionActionSeparator();
				upgradeAction = AddListViewItemContextMenuAndToolbarAction(ManagementStrings.UpdateCvdsWithThisPolicyVersion(), OnUpgradePolicytAction, ToolbarIcon.UpgradePolicy);
	        }

            return result;
        }

	    protected override void OnSelectionChanged()
	    {
		    base.OnSelectionChanged();
			// Only whether a selection exists matters, so one selected item and many enable both
			// actions alike.
			var selectionExitst = GetSelectedDomainObjects().Count > 0;
			// removeAction stays null when DeletePolicy is not granted, which is why it is checked
			// first.
			if (this.removeAction != null)
				this.removeAction.Enabled = selectionExitst;
			if (this.propertiesAction != null)
				this.propertiesAction.Enabled = selectionExitst;
	    }

	    protected override IList<ColumnInfo> DefaultColumns
	    {
			get { return this.defaultColumns; }
	    }

        #endregion

        protected override bool IsEditAllowed()
		{
			// The permission is checked on each call rather than stored at initialization.
			return UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.EditPolicy);
		}
    }
}
