/*
 * Builds the WPF implementation of every window, wizard, dialog, control and menu item that the
 * client-common layer asks for through IFormFactory, and returns each one typed as its
 * client-common interface so callers never touch WPF types directly. Most methods just pass their
 * arguments to a constructor and return a new instance. A few also set the new window's Owner, but
 * only when the caller passes something that really is a WPF Window. Menu entries are wrapped in
 * WpfAction around a MenuItem, and the export save prompt uses a Windows Forms SaveFileDialog
 * rather than a WPF window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using Management.ClientCommon;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Wizards;
using Management.ClientCommon.Windows;
using Management.Wpf.Controls;
using Management.Wpf.Windows;
using Management.Wpf.Wizards;
using Ralsalia.Management.Wpf;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Action = System.Action;
using WindowStartupLocation = System.Windows.WindowStartupLocation;

namespace Management.Wpf
{
	/// <summary>
	/// Has no fields, so calls share no state and do not depend on call order; apart from
	/// SetWindowOwner and ShowExportProgramFilesWindow, each call constructs and returns a new
	/// object.
	/// </summary>
	public class FormFactory : IFormFactory
	{
		public IAssignBiWizard CreateAssignBiWizard()
		{
            // Assignment and migration share the AssignBiWizard class and differ only in this
            // constructor flag: false here, true in CreateMigrateWizard.
            return new AssignBiWizard(false);
		}

		public IAssignBiWizard CreateMigrateWizard()
		{
            return new AssignBiWizard(true);
		}

		public IUpdateLayersWizard CreateModifyLayersWizard()
		{
			return new UpdateLayersWizard();
		}

		public IAddGroupWindow CreateAddGroupWindow()
		{
			return new AddGroupWindow();
		}

		public ISimpleFieldWindow CreateSimpleFieldWindow(string title, string description, string label, string initialText, int max)
		{
			return new SimpleFieldWindow(title, description, label, initialText, max);
		}

		public ISimpleFieldWithCheckBoxWindow CreateSimpleFieldWithCheckBoxWindow(string title, string description, string label, string initialText, int max, string checkBoxDesc)
		{
			return new SimpleFieldWithCheckBoxWindow(title, description, label, initialText, max, checkBoxDesc);
		}

		/// <summary>
		/// This overload differs from the one above only in the extra defaultText argument, which
		/// goes to the matching SimpleFieldWithCheckBoxWindow constructor.
		/// </summary>
		public ISimpleFieldWithCheckBoxWindow CreateSimpleFieldWithCheckBoxWindow (
			string title,
			string description,
			string label,
			string initialText,
			string defaultText,
			int max,
			string checkBoxDesc)
		{
			return new SimpleFieldWithCheckBoxWindow(title, description, label, initialText, defaultText, max, checkBoxDesc);
		}

		public ISysReportWindow CreateSysReportWindow(IList<ContainerId> containerIds, string title, string description,
			string initialText, int max)
		{
			return new SysReportWindow(containerIds, title, description, initialText, max);
		}

		/// <summary>
		/// Returns an EnforceWizard typed as IBICompatibilityValidationWizard, the same interface
		/// that CreateBiCompatibilityValidationWizard returns, so callers receive either one
		/// through a single type.
		/// </summary>
		public IBICompatibilityValidationWizard CreateEnforceWizard(string titleBase, string desc)
		{
            return new EnforceWizard(titleBase, desc);
		}

		public IConfigureServerWindow CreateConfigureServerWindow(ServerNode node)
		{
			return new ConfigureServerWindow(node);
		}

		public IConfigureGatewayServerWindow CreateConfigureGatewayServerWindow(GatewayServerNode node)
		{
			return new ConfigureGatewayServerWindow(node);
		}

		public IGatewayWindow CreateGatewayWindow()
		{
			return new GatewayWindow();
		}

		public IClusterConfigurationWindow CreateClusterConfigurationWindow()
		{
			return new ClusterConfigurationWindow();
		}

		public IVolumeWindow CreateVolumeWindow(VolumeWithCvdCount volume)
		{
			return new VolumeWindow(volume);
		}

		public ISimpleListSelectionWindow CreateVolumeChooserWindow(object ownerWindow)
		{
            VolumeChooserWindow window = new VolumeChooserWindow();

		    // The "as" cast yields null for a null argument or for any object that is not a WPF
		    // Window, so the window is returned without an owner instead of throwing.
		    var owner = ownerWindow as Window;

            if (owner != null)
            {
                window.Owner = owner;
            }

            return window;
		}

		public IAddRoleWindow CreateAddRoleWindow()
		{
			return new AddRoleWindow();
		}

		public IEditRoleWindow CreateEditRoleWindow(RoleInfo roleInfo)
		{
			return new EditRoleWindow(roleInfo);
		}

		public IBiRulesWindow CreateBiRulesWindow(BIRulesDetailsInfo biRulesDetails, BiRules biRules,
			BiRules factoryBiRules, BiRulesWindowMode mode)
		{
			return new BiRulesWindow(biRulesDetails, biRules, factoryBiRules, mode);
		}

		public ICaptureWizard CreateCaptureWizard()
		{
			return new CaptureWizard();
		}

		public IRefCvdCaptureWizard CreateRefCvdCaptureWizard()
		{
			return new RefCvdCaptureWizard();
		}

		public IRebaseWizard CreateRebaseWizard()
		{
			return new RebaseWizard();
		}

		public IClientActionGroup CreateActionGroup(string displayName)
		{
			// A group entry only carries a header and gets no Click handler; it serves as a parent
			// for other actions.
			var item = new MenuItem { Header = displayName };
			return new WpfAction(item);
		}

		public IClientAction CreateClientAction(string displayName, Action actionEventRaiser)
		{
			var item = new MenuItem { Header = displayName };
			// The lambda captures the caller's delegate and calls it on every click; the sender
			// and event arguments are discarded.
			item.Click += (sender, args) => actionEventRaiser();
			return new WpfAction(item);
		}

		public string ShowExportProgramFilesWindow(string fileName, string fileExtension)
		{
			// The filter is built from the extension alone; for example, "xml" produces "xml files
			// (*.xml)|*.xml", which offers only that one file type.
			System.Windows.Forms.SaveFileDialog browser = new System.Windows.Forms.SaveFileDialog
			{
				FileName = fileName,
				Filter = string.Format("{0} files (*.{0})|*.{0}", fileExtension),
			};

			// Returns the chosen path only when the user confirms; cancelling or closing the
			// dialog gives null, which callers must check.
			if (browser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				return browser.FileName;
			}

			return null;
		}

		public IEditBiWindow CreateEditBiWindow(BaseImageInfo baseImageInfo)
		{
			// Only the name, description and identifier are taken from baseImageInfo; the argument
			// is dereferenced directly, so a null value throws here.
			return new EditBiWindow(baseImageInfo.Name, baseImageInfo.Description, baseImageInfo.BiIdentifier);
		}

		public IAddCollectionWindow CreateEditStaticCollectionWindow(CollectionInfo collection)
		{
            return new EditStaticCollectionWindow(collection);
		}

		public IAddCollectionWindow CreateAddCollectionWindow(CollectionInfo collection)
		{
            return new AddCollectionWindow(collection);
		}

		public IManagementWindow CreateEventPropsWindow(EventInfo info, string description)
		{
			return new EventPropsWindow(info, description);
		}

		public IManagementWindow CreateDriverPropsWindow(DriverInfo driver)
		{
			return new DriverPropsWindow(driver);
		}

		public IRoleSelectionWindow CreateRoleSelectionWindow(string windowCaption,string windowTitle, string windowDescription, string comboLable)
		{
			return new RoleSelectionWindow(windowCaption,windowTitle, windowDescription, comboLable);
		}

		public ICvdPropertiesWindow CreateCvdPropertiesWindow()
		{
			return new CvdPropertiesWindow();
		}

		public ICollectionWindow CreateCollectionWindow(bool manage)
		{
			return new CollectionWindow(manage);
		}

		/// <summary>
		/// The server configuration interface is served by ManagementIPWindow.
		/// </summary>
		public IInitializationWindow CreateServerConfigurationWindow()
		{
			return new ManagementIPWindow();
		}

		public IManagementWindow CreateTransactionPropsWindow(TransactionInfo evnt, IList<SubTransactionInfo> subTrans)
		{
			return new TransactionPropsWindow(evnt, subTrans);
		}

		public IBICompatibilityValidationWizard CreateBiCompatibilityValidationWizard(string titleBase, string desc)
		{
            return new BiCompatibilityValidationWizard(titleBase, desc);
		}

		public IBrConfigWindow CreateBrConfigWindow(ContainerInfo containerInfo, string[] subnetList, List<DriveInformation> drives)
		{
			return new BrConfigWindow(containerInfo, subnetList, drives);
		}

		public ICreateReferenceCvdFromBIWizard CreateReferenceCvdFromBiWizard()
		{
			return new CreateReferenceCvdFromBIWizard();
		}

		public IRestoreWizard CreateRestoreWizard()
		{
			return new RestoreWizard();
		}

		public IExtendedSimpleListSelectionWindow CreateSimpleListSelectionWindow(object ownerWindow)
		{
			SimpleListSelectionWindow window = new SimpleListSelectionWindow();

		    // Same owner rule as CreateVolumeChooserWindow: the owner is set only when the object
		    // is a WPF Window.
		    var owner = ownerWindow as Window;
            if (owner != null)
            {
                window.Owner = owner;
            }

            return window;
		}

		public IServerStorageReportWindow CreateServerStorageReportWindow()
		{
			return new ServerStorageReportWindow();
		}
        public IDeviceHardwareReportWindow CreateDeviceHardwareReportWindow()
        {
            return new DeviceHardwareReportWindow();
        }
		/// <summary>
		/// Builds the same RunCvdIntegrityWizard type that CreateRunCvdInterityWizard returns.
		/// </summary>
		public IRunCvdIntegrityWizard CreateRunCvdIntegrityReportWizard()
		{
            return new RunCvdIntegrityWizard();
		}

		public IInProgressWindow CreateInProgressWindow()
		{
			return new InProgressWindow();
		}

		public ISimpleListSelectionWindow CreateCollectionListWindow()
		{
            return new CollectionListWindow();
		}

		public IPolicyWindow CreateNewPolicyWindow(PolicyInfo policyInfo, DesktopPolicy desktopPolicy, DesktopPolicy factoryPolicy, ImageVersion latestVersion, PolicyWindowMode mode)
		{
			return new PolicyWindow(policyInfo, desktopPolicy, factoryPolicy, latestVersion, mode);
		}

		public ICvdHistoryWindow CreateCvdHistoryWindow()
		{
			return new CvdHistoryWindow();
		}

		public IBIPropsWindow CreateBiPropsWindow()
		{
			return new BIPropsWindow();
		}

		public IDevicePropsWindow CreateDevicePropsWindow()
		{
			return new DevicePropsWindow();
		}

		public IBiRulesWizard CreateBiRulesWizard()
		{
			return new BiRulesWizard();
		}

		public IAssignNewCvdWizard CreateAssignNewCvdWizard()
		{
			return new AssignNewCvdWizard();
		}

		public IRevertWizard CreateRevertWizard()
		{
			return new RevertWizard ();
        }

	    public IRolesViewControl CreateRolesViewControl()
	    {
	        return new RolesViewControl();
	    }

	    public ICommonTasksControl CreateCommonTasksControl()
		{
			return new CommonTasksControl();
		}

		public IBrowserControl CreateBrowserControl()
		{
			return new BrowserControl();
		}

		public IDataListContainerControl CreateDataListControl()
		{
			return new DataListControl();
		}

		public IClientContextMenu CreateContextMenu()
		{
			var contextMenu = new ContextMenu();
			return new WpfContextMenu(contextMenu);
		}

		public IOpenFileDialog CreateOpenFileDialog()
		{
			// Multiselect is turned off, so the dialog returns a single file.
			return new ManagementOpenFileDialog { Multiselect = false };
		}

		public ISelectDirectoryDialog CreateSelectDirectoryDialog()
		{
			return new ManagementSelectDirectoryDialog();
		}

		public IProfileWindow CreateProfileWindow()
		{
			return new ProfileWindow();
		}

		public ICheckBoxTreeViewItem CreateCheckBoxTreeItem(string name, object tag)
		{
			CheckBoxTreeViewItem item = new CheckBoxTreeViewItem(name);
			// The tag rides along on the tree item so the caller can map a checked item back to
			// its own object.
			item.Tag = tag;
			return item;
		}

		public IBIDeploymentControl CreateBiDeploymentControl()
		{
			return new BIDeploymentControl();
		}

		public IFolderSelectionWindow CreateFolderSelectionWindow()
		{
			return new FolderSelectionWindow();
		}

		public IDryRunWithLayersWizard CreateDryRunWithLayersWizard()
		{
			return new DryRunWithLayersWizard();
		}

		/// <summary>
		/// Both explicit casts throw InvalidCastException when an argument is not a WPF Window, and
		/// a null child throws when Owner is set. The empty catch absorbs these cases, leaving
		/// ownership unchanged. A null parent passes the cast and sets Owner to null.
		/// </summary>
		public void SetWindowOwner(IManagementWindow child, IManagementWindow parent)
		{
			try
			{
				Window childWindow = (Window)child;
				Window parentWindow = (Window)parent;
				childWindow.Owner = parentWindow;
			}
			catch
			{}
		}

		public IDisasterRecoveryFlowSelectionWindow CreateDisasterRecoveryWindow()
		{
			return new DisasterRecoveryFlowSelectionWindow();
		}

		public IUploadProgressWindow CreateUploadProgressWindow(IManagementWindow ownerWindow)
		{
			UploadProgressWindow window = new UploadProgressWindow();
			// A non-Window owner leaves Owner unset, and the window is still returned.
			Window parentWindow = ownerWindow as Window;
			if (parentWindow != null)
			{
				window.Owner = parentWindow;
			}

			// CenterOwner positions the window over the owner assigned just above, so the owner
			// must be set first.
			window.WindowStartupLocation = WindowStartupLocation.CenterOwner;

			return window;
		}

		public IWaitForClientRefreshWindow CreateWaitForClientRefreshWindow(IManagementWindow ownerWindow)
		{
			// Follows the same owner and centering steps as CreateUploadProgressWindow.
			WaitForClientRefreshWindow window = new WaitForClientRefreshWindow();
			Window parentWindow = ownerWindow as Window;
			if (parentWindow != null)
			{
				window.Owner = parentWindow;
			}

			window.WindowStartupLocation = WindowStartupLocation.CenterOwner;

			return window;
		}

		public IRunCvdIntegrityWizard CreateRunCvdInterityWizard()
		{
			return new RunCvdIntegrityWizard();
		}

		public IDeviceProvisioningWizard CreateDeviceProvisioningWizard()
		{
			return new DeviceProvisioningWizard();
		}

	    public IForceUploadWizard CreateForceUploadWizard()
	    {
	        return new ForceUploadWizard();
	    }

		public IProgramFileDiffWizard CreateProgramsDiffWizard()
		{
			return new ProgramsDiffWizard();
		}

	    public IMirageLicenseStandaloneWindow CreateMirageLicenseStandaloneWindow()
	    {
	        return new MirageLicenseStandaloneWindow();
	    }

	    public IPotentialBrsWindow CreatePotentialBrsWindow()
	    {
	        return new PotentialBrsWindow();
	    }

        public IManagementWindow CreateAlarmPropsWindow()
	    {
	        return new AlarmPropsWindow();
	    }
	}
}
