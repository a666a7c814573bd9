/*
 * Shows the server's pending containers (ContainerType.Pending) in a paged list and offers the
 * commands an operator can run on them. OnInitialize builds the paging model and
 * PendingDeviceListPresenter. It then adds each context-menu, toolbar and wizard command only when
 * the user holds the matching permission, and records them in a PendingListActions instance.
 * Selection changes are forwarded to that instance, and each command handler only raises one of
 * the public events, so subscribers do the actual work. OnInitialize has to run before any
 * selection change, because OnSelectionChanged calls into the actions field that OnInitialize
 * creates.
 */
namespace Ralsalia.Management.ClientLogic.Views
{
	using global::Management.ClientCommon;
	using global::Management.ClientCommon.Presenters;
	using global::Management.ClientCommon.Views;

	using Ralsalia.Common;
	using Ralsalia.Common.SerializedObjects;
	using Ralsalia.Management.ClientLogic.Presentation;

	using System;
	using System.Collections.Generic;
	using System.Windows.Forms;

	public class PendingListView : DeviceListView, IPendingListView
	{
		/// <summary>
		/// Column bound to CONTAINER_PENDING_STATE with a width of 130. It turns a container's
		/// pending state into a localized label.
		/// </summary>
		[Serializable]
		public class PendingConfirmOrRestore : GenericColumnInfo<ContainerInfo>
		{
			public PendingConfirmOrRestore(bool visible)
				: base(ElementProperties.CONTAINER_PENDING_STATE, 130, visible)
			{
			}

			/// <summary>
			/// Any state not listed here, including ones added later, shows as pending assignment,
			/// the same as NotPending.
			/// </summary>
			protected override string InnerCalculatePresentedString(ContainerInfo containerInfo)
			{
				// The container's stored value is cast to PendingState, and PendingActivation is
				// shown with the registration label.
				switch ((PendingState)containerInfo.PendingState)
				{
					case PendingState.PendingCvdCreation:
						return ManagementStrings.PendingCvdCreation();
					case PendingState.PendingRestore:
						return ManagementStrings.PendingRestore();
					case PendingState.PendingActivation:
						return ManagementStrings.PendingRegistration();
					case PendingState.NotPending:
						return ManagementStrings.PendingAssignment();
					default:
						return ManagementStrings.PendingAssignment();
				}
			}

			/// <summary>
			/// Visible is passed through the constructor, while DisplayName and Size are copied
			/// afterwards, so a renamed or resized column keeps those settings in the clone.
			/// </summary>
			public override ColumnInfo Clone()
			{
				return new PendingConfirmOrRestore(Visible)
					{
						DisplayName = DisplayName,
						Size = Size
					};
			}
		}

		/// <summary>
		/// The three wizard events and OnCaptureAction receive the first selected container, and
		/// ProgramFileDiffAction receives the whole selection. The remaining events receive the
		/// view itself, so their handlers read the selection from it.
		/// </summary>
		public event Action<ContainerInfo> OnCaptureAction;
		public event Action<IList<ContainerInfo>> ProgramFileDiffAction;
		/// <summary>
		/// The bool is false for a normal CVD and true for a reference CVD, and both menu entries
		/// raise this one event.
		/// </summary>
		public event Action<IPendingListView, bool> AssignNewCvdAction;
		public event Action<IPendingListView> DeviceProvisioningAction;
		public event Action<IPendingListView> RejectAction;
		public event Action<IPendingListView> RestoreAction;
		public event Action<IPendingListView> ForceUploadAction;
		public event Action<ContainerInfo> OnHardwareRefreshAction;
		public event Action<ContainerInfo> OnDisasterRecoveryAction;

		/// <summary>
		/// Created in OnInitialize; any command field whose permission the user lacks is never
		/// assigned.
		/// </summary>
		private PendingListActions actions;

		public PendingListView() : base(CreateDefaultColumns())
		{ }

		/// <summary>
		/// Columns passed true start visible and those passed false start hidden, and each call
		/// builds new column objects.
		/// </summary>
		private static IList<ColumnInfo> CreateDefaultColumns()
		{
			// why create another instance? because we don't need the layers column here...
			return new List<ColumnInfo>
				{
					new IdColumn(),
					new NameColumn(true),
					new UserNameColumn(true),
					new PendingConfirmOrRestore(true),
					new OsColumn(true),
					new ConnectedColumn(true),
					new BuildVersionColumn(true),
					new VendorColumn(true),
					new VersionColumn(true),
					new ModelNameColumn(true),
					new SerialNumberColumn(true),
					new GuidColumn(true),
					new AgnColumn(false),
					new OperationTimeColumn(ElementProperties.CONTAINER_PENDING_SINCE_TIME, false),
					new ConnectedTimeColumn(false),
					new HALColumn(false),
					new OsLicenseColumn(false),
					new LaptopColumn(false),
					new ServerColumn(false),
					new IpAddressV4Column(false),
				};
		}

		public override IPresenter OnInitialize()
		{
			// Set before base.OnInitialize runs, so the value is already in place while the base
			// initializes.
			DefaultSortBy = (new IdColumn()).SortProperty;
			base.OnInitialize();
			// Pages over the server's pending-container query. The identity comparer and extractor
			// tell the model which rows are the same container, and the content comparer tells it
			// whether a row's data changed.
			var model = new PagingModel<ContainerInfo, ContainerId>(
				SnapIn.ManagementApi(ViewEnvironment.ServerIP).CreateContainersQuery(ContainerType.Pending), this.PageProperties,
				new ContainerInfoIdentityComparer(), new ContainerInfoContentComparer(this),
				new ContainerIdentityExtractor(),
				new ReflectionObjectCopier<ContainerInfo>());

			// This presenter shares the tree's update timer for the same server.
			IPresenter result = new PendingDeviceListPresenter(this, model, SnapIn.ManagementApi(ViewEnvironment.ServerIP),
				SnapIn.Loader.TreePresenter.GetTreeUpdateTimer(ViewEnvironment.ServerIP));

			// initialize our commands
			this.actions = new PendingListActions(
				UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.ViewCvds),
				UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.ViewReferenceCvds));

			if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.AssignDevice))
				this.actions.AssignNew = this.AddListViewItemContextMenuAction(ManagementStrings.CentralizeEndpoint(), OnAssignNewCvdAction);

			if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.AssignDeviceToReference))
				this.actions.AssignRef = this.AddListViewItemContextMenuAction(ManagementStrings.CreateANewReferenceCvd(), OnAssignNewRefCvdAction);

			if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.RestoreDevice))
				this.actions.RestoreAction = this.AddListViewItemContextMenuAndToolbarAction(ManagementStrings.ConfirmRestore(), OnRestoreAction, ToolbarIcon.Restore);

			// Provisioning is gated on the AssignDevice permission, not on a permission of its own.
			if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.AssignDevice))
				this.actions.DeviceProvisioningAction = this.AddListViewItemContextMenuAction(ManagementStrings.DeviceProvisioning(), OnDeviceProvisioningAction);

			// wizards section
			IClientActionGroup wizardGroup;
			// The Wizards submenu exists only with AssignDevice. Without it no group is created,
			// and the disaster recovery, hardware migration and capture fields stay unassigned.
			if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.AssignDevice))
			{
				AddSelectionActionSeparator();
				wizardGroup = ClientEnvironment.FormFactory.CreateActionGroup(ManagementStrings.Wizards());
				this.actions.DisasterRecoveryAction = this.AddListViewItemContextMenuAction(wizardGroup, ManagementStrings.DisasterRecovery(), OnDisasterRecovery);
				this.actions.HardwareRefreshAction = this.AddListViewItemContextMenuAction(wizardGroup, ManagementStrings.HardwareMigration(), OnHardwareRefresh);
				this.actions.CaptureAction = this.AddListViewItemContextMenuAction(wizardGroup, ManagementStrings.CaptureBaseLayer(), OnCaptureBaseImage);

				ContextMenu.AddActionGroup(wizardGroup);
			}

			// advanced section
			IClientActionGroup advancedGroup = ClientEnvironment.FormFactory.CreateActionGroup(ManagementStrings.Advanced());

			// Set by either advanced command, so an empty Advanced submenu is never attached to
			// the context menu.
			bool foundAnyAdvancedAction = false;
			if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.ForceUploadDevice))
			{
				foundAnyAdvancedAction = true;
				this.actions.ForceUploadAction = this.AddListViewItemContextMenuAction(advancedGroup, ManagementStrings.ForceUpload(), OnForceUploadAction);
			}

			if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.RejectDevice))
			{
				foundAnyAdvancedAction = true;
				// Reject is placed both in the Advanced submenu and on the toolbar.
				this.actions.RejectAction = this.AddListViewItemContextMenuAndToolbarAction(advancedGroup, ManagementStrings.Reject(), OnRejectAction, ToolbarIcon.Reject);
			}

			if (foundAnyAdvancedAction)
				ContextMenu.AddActionGroup(advancedGroup);

			// system report
			AddSelectionActionSeparator();
			AddSysReportAction();

			if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.ViewBaseImages))
				this.actions.CompareProgramsWithLayersAction = this.AddListViewItemContextMenuAction(ManagementStrings.CompareProgramsWithLayers(), OnProgramFileDiffAction);

			// Go to CVD needs either view permission, the same two permissions passed to
			// PendingListActions above.
			if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.ViewCvds) || UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.ViewReferenceCvds))
				this.actions.GoToCvdAction = this.AddListViewItemContextMenuAction(ManagementStrings.GoToCvd(), OnGoToCVDAction);

			// don't separate between the two
			InitializePropertiesAction();

			// Called last, after every permitted command has been assigned to actions.
			this.actions.Initialize();
			return result;
		}

		private void OnCaptureBaseImage()
		{
			// Copying the delegate to a local keeps the null check and the call on the same value,
			// even if the last handler unsubscribes in between. Only the first selected container
			// is passed, and any others in a multi-selection are ignored.
			var eh = this.OnCaptureAction;
			if (eh != null)
				eh(GetSelectedDomainObjects()[0]);
		}

		private void OnHardwareRefresh()
		{
			var eh = this.OnHardwareRefreshAction;
			if (eh != null)
				eh(GetSelectedDomainObjects()[0]);
		}

		private void OnDisasterRecovery()
		{
			var eh = this.OnDisasterRecoveryAction;
			if (eh != null)
				eh(GetSelectedDomainObjects()[0]);
		}

		/// <summary>
		/// Unlike the wizard handlers, this passes the full selection list.
		/// </summary>
		private void OnProgramFileDiffAction()
		{
			var eh = this.ProgramFileDiffAction;
			if (eh != null)
				eh(GetSelectedDomainObjects());
		}

		protected override void OnSelectionChanged()
		{
			base.OnSelectionChanged();
			var selectedCVDs = this.GetSelectedDomainObjects();
			// Hands the current selection to actions, which holds the commands created in
			// OnInitialize.
			this.actions.OnSelectionChanged(selectedCVDs);
		}

		#region Event dispatchers & triggers

		/// <summary>
		/// These handlers pass the view rather than a container, so subscribers fetch the selection
		/// themselves.
		/// </summary>
		private void OnRejectAction()
		{
			var eh = this.RejectAction;
			if (eh != null)
				eh(this);
		}

		private void OnAssignNewCvdAction()
		{
			var eh = this.AssignNewCvdAction;
			if (eh != null)
				eh(this, false);
		}

		private void OnAssignNewRefCvdAction()
		{
			var eh = this.AssignNewCvdAction;
			if (eh != null)
				eh(this, true);
		}

		private void OnRestoreAction()
		{
			var eh = this.RestoreAction;
			if (eh != null)
				eh(this);
		}

		private void OnDeviceProvisioningAction()
		{
			var eh = this.DeviceProvisioningAction;
			if (eh != null)
				eh(this);
		}

		private void OnForceUploadAction()
		{
			var eh = this.ForceUploadAction;
			if (eh != null)
				eh(this);
		}

		#endregion
	}
}
