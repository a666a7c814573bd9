using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Wizards;
using Management.ClientCommon.Windows;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Management.ClientCommon
{
    /// <summary>
    /// Every member returns an interface rather than a concrete form. Code that builds its UI
    /// through this factory therefore never refers to Windows Forms types directly, and a
    /// substitute factory can stand in for it.
    /// </summary>
    public interface IFormFactory
    {
        
        #region Wizards

        /// <summary>
        /// Creates the AssignToBaseImage wizard.
        /// </summary>
        /// <returns>The <see cref="IAssignBiWizard"/> instance.</returns>
        IAssignBiWizard CreateAssignBiWizard();

        /// <summary>
        /// Creates the Migrate wizard.
        /// </summary>
        /// <returns>The <see cref="IAssignBiWizard"/> instance.</returns>
        IAssignBiWizard CreateMigrateWizard();

        /// <summary>
        /// Creates the UpdateLayers wizard.
        /// </summary>
        /// <returns>The <see cref="IUpdateLayersWizard"/> instance.</returns>
        IUpdateLayersWizard CreateModifyLayersWizard();

        #endregion

        #region Windows

        /// <summary>
        /// Creates the add group window.
        /// </summary>
        /// <returns>The <see cref="IAddGroupWindow"/> instance.</returns>
        IAddGroupWindow CreateAddGroupWindow();

        /// <summary>
        /// Creates the simple field window.
        /// </summary>
        /// <param name="title">The window title.</param>
        /// <param name="description">The window description.</param>
        /// <param name="label">The field label.</param>
        /// <param name="initialText">The initial value of the text field.</param>
        /// <param name="max">The max text value of the field</param>
        /// <returns>The <see cref="ISimpleFieldWindow"/> instance.</returns>
        ISimpleFieldWindow CreateSimpleFieldWindow(string title, string description, 
            string label, string initialText, int max);

        /// <summary>
        /// Creates the simple field with check box window.
        /// </summary>
        /// <param name="title">The window title.</param>
        /// <param name="description">The window description.</param>
        /// <param name="label">The field label.</param>
        /// <param name="initialText">The initial value of the text field.</param>
        /// <param name="max">The max text value of the field</param>
        /// <param name="checkBoxDesc">The check box field description.</param>
        /// <returns>The <see cref="ISimpleFieldWithCheckBoxWindow"/> instance.</returns>
        ISimpleFieldWithCheckBoxWindow CreateSimpleFieldWithCheckBoxWindow(string title, string description,
            string label, string initialText, int max, string checkBoxDesc);

        /// <summary>
        /// Creates the simple field with check box window, including default text.
        /// </summary>       
        /// <param name="title">The window title.</param>
        /// <param name="description">The window description.</param>
        /// <param name="label">The field label.</param>
        /// <param name="initialText">The initial value of the text field.</param>
        /// <param name="defaultText">The default text if initial text value is null/empty.</param>
        /// <param name="max">The max text value of the field</param>
        /// <param name="checkBoxDesc">The check box field description.</param>
        /// <returns>The <see cref="ISimpleFieldWithCheckBoxWindow"/> instance.</returns>
        ISimpleFieldWithCheckBoxWindow CreateSimpleFieldWithCheckBoxWindow(string title, string description,
            string label, string initialText, string defaultText, int max, string checkBoxDesc);

        /// <summary>
        /// Creates the sys report window.
        /// </summary>
        /// <param name="containerIds">containersIDs of the containers for which to generate the sysreport</param>
        /// <param name="title">The window title.</param>
        /// <param name="description">The window description.</param>
        /// <param name="initialText">The initial value of the text field.</param>
        /// <param name="max">The max text value of the field</param>
        /// <returns>The <see cref="ISysReportWindow"/> instance.</returns>
        ISysReportWindow CreateSysReportWindow(IList<ContainerId> containerIds, string title,
            string description, string initialText, int max);

        /// <summary>
        /// Creates the add role window.
        /// </summary>
        /// <returns>The <see cref="IAddRoleWindow"/> instance.</returns>
        IAddRoleWindow CreateAddRoleWindow();

        /// <summary>
        /// Creates the edit role window. The role being edited is supplied at creation, unlike
        /// CreateAddRoleWindow, which takes no arguments.
        /// </summary>
        IEditRoleWindow CreateEditRoleWindow(RoleInfo roleInfo);

        /// <summary>
        ///  Crete BI Rules window
        /// </summary>
        IBiRulesWindow CreateBiRulesWindow(BIRulesDetailsInfo details, BiRules rules,
                                            BiRules factoryRules, BiRulesWindowMode mode);

        /// <summary>
        /// Creates the capture wizard
        /// </summary>
        /// <returns>the new <see cref="ICaptureWizard"/></returns>
        ICaptureWizard CreateCaptureWizard();

        /// <summary>
        /// Creates the reference cvd capture wizard
        /// </summary>
        /// <returns>the new <see cref="IRefCvdCaptureWizard"/></returns>
        IRefCvdCaptureWizard CreateRefCvdCaptureWizard();

        /// <summary>
        /// Creates the rebase wizard
        /// </summary>
        /// <returns>the new rebase wizard</returns>
        IRebaseWizard CreateRebaseWizard();

        /// <summary>
        /// Creates an action group.
        /// </summary>
        /// <param name="name">The group action name.</param>
        /// <returns>The <see cref="IClientActionGroup"/> instance.</returns>
        IClientActionGroup CreateActionGroup(string name);

        /// <summary>
        /// Creates an action.
        /// </summary>
        /// <param name="name">The action name.</param>
        /// <param name="raiser">The action raiser.</param>
        /// <returns>The <see cref="IClientAction"/> instance.</returns>
        IClientAction CreateClientAction(string name, System.Action raiser);

        /// <summary>
        /// Shows the export dialog to the user, and then exports the server's program file list to the given file.
        /// </summary>
        /// <param name="fileName">Should contain the file name without the extension.</param>
        /// <param name="fileExtension">Should contain the extension.</param>
        /// <returns>The export result.</returns>
        string ShowExportProgramFilesWindow(string fileName, string fileExtension);

        /// <summary>
        /// Creates the edit BI window.
        /// </summary>
        /// <param name="baseImageInfo">The <see cref="BaseImageInfo"/> containing the desired BI.</param>
        /// <returns>The <see cref="IEditBiWindow"/>.</returns>
        IEditBiWindow CreateEditBiWindow(BaseImageInfo baseImageInfo);
        
        /// <summary>
        /// Creates the edit static collection window.
        /// </summary>
        /// <param name="collection">The collection to edit.</param>
        /// <returns>The <see cref="IAddCollectionWindow"/>.</returns>
        IAddCollectionWindow CreateEditStaticCollectionWindow(CollectionInfo collection);
        
        /// <summary>
        /// Creates the add collection window.
        /// </summary>
        /// <param name="collection">The collection that we are inheriting the policy from.</param>
        /// <returns>The <see cref="IAddCollectionWindow"/>.</returns>
        IAddCollectionWindow CreateAddCollectionWindow(CollectionInfo collection);

        /// <summary>
        ///     Creates an Event properties window.
        /// </summary>
        /// <param name="info">The event info to display.</param>
        /// <param name="description">The event description to display.</param>
        /// <returns>The event properties window.</returns>
        IManagementWindow CreateEventPropsWindow(EventInfo info, string description);

        
        /// <summary>
        ///     Creates an Driver properties window.
        /// </summary>
        /// <param name="driver">The driver to display.</param>
        /// <returns>The driverperties window.</returns>
        IManagementWindow CreateDriverPropsWindow(DriverInfo driver);


        /// <summary>
        /// Creates the role selection window.
        /// </summary>
        /// <param name="caption">The caption of the window.</param>
        /// <param name="title">The title of the window.</param>
        /// <param name="description">The description of selection.</param>
        /// <param name="lable">The label of selection.</param>
        /// <returns>The <see cref="IRoleSelectionWindow"/>.</returns>
        IRoleSelectionWindow CreateRoleSelectionWindow(string caption, string title, string description, string lable);

        /// <summary>
        /// Creates the cvd properties window.
        /// </summary>
        /// <returns>The <see cref="ICvdPropertiesWindow"/> instance.</returns>
        ICvdPropertiesWindow CreateCvdPropertiesWindow();

        /// <summary>
        /// Creates the collection window.
        /// </summary>
        /// <param name="manage"><c>true</c> if the window allows adding/removing the collections that support it.
        /// Otherwise, only selection is permitted.</param>
        /// <returns>The <see cref="ICollectionWindow"/> instance.</returns>
        ICollectionWindow CreateCollectionWindow(bool manage);

        /// <summary>
        /// Creates the server configuration window.
        /// </summary>
        /// <returns>The <see cref="IInitializationWindow"/> instance.</returns>
        [SuppressMessage("Microsoft.Naming",
            "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "int",
            Justification = "Interop between managed and unmanaged components")]
        IInitializationWindow CreateServerConfigurationWindow();

        /// <summary>
        ///     Creates a Transaction properties window.
        /// </summary>
        /// <param name="info">The transaction info to display.</param>
        /// <param name="subTrans">The transaction sub trasactions to display.</param>
        /// <returns>The transaction properties window.</returns>
        IManagementWindow CreateTransactionPropsWindow(TransactionInfo info, IList<SubTransactionInfo> subTrans);

        /// <summary>
        /// Creates the BicompatibilityValidation wizard.
        /// </summary>
        /// <param name="titleBase">The title base.</param>
        /// <param name="desc">The desc.</param>
        /// <returns>The <see cref="IBICompatibilityValidationWizard"/> instance.</returns>
        IBICompatibilityValidationWizard CreateBiCompatibilityValidationWizard(string titleBase, string desc);

        /// <summary>
        /// Creates the Enforce wizard.
        /// </summary>
        /// <param name="titleBase">The title base.</param>
        /// <param name="desc">The desc.</param>
        /// <returns>The <see cref="IBICompatibilityValidationWizard"/> instance.</returns>
        IBICompatibilityValidationWizard CreateEnforceWizard(string titleBase, string desc);

        /// <summary>
        /// Creates the configure server window.
        /// </summary>
        /// <param name="node">The server node</param>
        /// <returns>The <see cref="IConfigureServerWindow"/> instance.</returns>
        IConfigureServerWindow CreateConfigureServerWindow(ServerNode node);

        /// <summary>
        /// Creates the configure gateway server window.
        /// </summary>
        /// <returns>The <see cref="IConfigureGatewayServerWindow"/> instance.</returns>
        IConfigureGatewayServerWindow CreateConfigureGatewayServerWindow(GatewayServerNode node);

        /// <summary>
        /// Creates the gateway window.
        /// </summary>
        /// <returns>The <see cref="IGatewayWindow"/> instance.</returns>
        IGatewayWindow CreateGatewayWindow();

        /// <summary>
        /// Creates the cluster configuration window.
        /// </summary>
        /// <returns>The <see cref="IClusterConfigurationWindow"/> instance</returns>
        IClusterConfigurationWindow CreateClusterConfigurationWindow();

        /// <summary>
        /// Creates the volume window.
        /// </summary>
        /// <param name="volume">The volume to view.</param>
        /// <returns>The <see cref="IVolumeWindow"/></returns>
        IVolumeWindow CreateVolumeWindow(VolumeWithCvdCount volume);

        /// <summary>
        /// Creates a volume chooser window.
        /// </summary>
        ISimpleListSelectionWindow CreateVolumeChooserWindow(object ownerWindow);

        /// <summary>
        ///     Creates a Broadcast Repeater configuration window.
        /// </summary>
        /// <param name="containerInfo">The selected Broadcast Repeater</param>
        /// <param name="subnetList">The list of subnets</param>
        /// <returns>The Broadcas Repeater configuration window.</returns>
        IBrConfigWindow CreateBrConfigWindow(ContainerInfo containerInfo, string[] subnetList, System.Collections.Generic.List<DriveInformation> drives);

        /// <summary>
        /// Create the create refrence CVD from BI wizard
        /// </summary>
        ICreateReferenceCvdFromBIWizard CreateReferenceCvdFromBiWizard();

        /// <summary>
        /// Create the restore wizard.
        /// </summary>
        /// <returns>The restore wizard.</returns>
        IRestoreWizard CreateRestoreWizard();

        /// <summary>
        /// Creates a extended simple list chooser window.
        /// </summary>
        IExtendedSimpleListSelectionWindow CreateSimpleListSelectionWindow(object ownerWindow);

        /// <summary>
        /// Creates the Server Storage Report window.
        /// </summary>
        /// <returns>The <see cref="IServerStorageReportWindow"/> instance.</returns>
        IServerStorageReportWindow CreateServerStorageReportWindow();

        /// <summary>
        /// Creates the Device Hardware Report window.
        /// </summary>
        /// <returns>The <see cref="IDeviceHardwareReportWindow"/> instance.</returns>
        IDeviceHardwareReportWindow CreateDeviceHardwareReportWindow();

        /// <summary>
        /// Creates a CVD integrity report wizard. The return type is the same as
        /// CreateRunCvdInterityWizard, so callers holding an IRunCvdIntegrityWizard cannot tell
        /// from the type which factory method produced it.
        /// </summary>
        IRunCvdIntegrityWizard CreateRunCvdIntegrityReportWizard();

        /// <summary>
        /// Creates an in-progress window. It takes no owner argument, unlike
        /// CreateUploadProgressWindow and CreateWaitForClientRefreshWindow.
        /// </summary>
        IInProgressWindow CreateInProgressWindow();

        /// <summary>
        /// Create the collection list window.
        /// </summary>
        /// <returns>The <see cref="ISimpleListSelectionWindow"/> instance.</returns>
        ISimpleListSelectionWindow CreateCollectionListWindow();

        /// <summary>
        /// Create the new policy window.
        /// </summary>
        /// <param name="info">The policy info.</param>
        /// <param name="policy">The desktop policy.</param>
        /// <param name="factoryPolicy">The factory policy.</param>
        /// <param name="version">The image version.</param>
        /// <param name="mode">The UI mode.</param>
        /// <returns>The <see cref="IPolicyWindow"/> instance.</returns>
        IPolicyWindow CreateNewPolicyWindow(PolicyInfo info, DesktopPolicy policy, DesktopPolicy factoryPolicy, ImageVersion version, PolicyWindowMode mode);

        /// <summary>
        /// Creates the cvd history window.
        /// </summary>
        /// <returns><see cref="ICvdHistoryWindow"/> instance.</returns>
        ICvdHistoryWindow CreateCvdHistoryWindow();

        /// <summary>
        /// Creates the BI properties window.
        /// </summary>
        /// <returns><see cref="IBIPropsWindow"/> instance.</returns>
        IBIPropsWindow CreateBiPropsWindow();

        /// <summary>
        /// Creates the device  properties window.
        /// </summary>
        /// <returns><see cref="IDevicePropsWindow"/> instance.</returns>
        IDevicePropsWindow CreateDevicePropsWindow();

        /// <summary>
        /// Creates the BI Rules wizard.
        /// </summary>
        /// <returns>the new BI Rules wizard</returns>
        IBiRulesWizard CreateBiRulesWizard();
        
         /// <summary>
        /// Creates the AssignNewCvd wizard.
        /// </summary>
        /// <returns>The <see cref="IAssignNewCvdWizard"/> instance.</returns>
        IAssignNewCvdWizard CreateAssignNewCvdWizard();

        /// <summary>
        /// Creates the revert wizard.
        /// </summary>
        /// <returns>The <see cref="IRevertWizard"/> instance.</returns>
        IRevertWizard CreateRevertWizard();

        /// <summary>
        /// Creates a RolesView control
        /// </summary>
        /// <returns>The <see cref="IRolesViewControl"/> instance</returns>
        IRolesViewControl CreateRolesViewControl();

        /// <summary>
        /// Creates a CommonTasks control
        /// </summary>
        /// <returns>The <see cref="ICommonTasksControl"/> instance</returns>
        ICommonTasksControl CreateCommonTasksControl();

        /// <summary>
        /// Creates a browser control
        /// </summary>
        /// <returns>The <see cref="IBrowserControl"/> instance</returns>
        IBrowserControl CreateBrowserControl();

        /// <summary>
        /// Creates a data list control
        /// </summary>
        /// <returns>The <see cref="IDataListContainerControl"/> instance</returns>
        IDataListContainerControl CreateDataListControl();

        /// <summary>
        /// Creates a context menu.
        /// </summary>
        /// <returns>The <see cref="IClientContextMenu"/>.</returns>
        IClientContextMenu CreateContextMenu();

        /// <summary>
        /// Creates an open file dialog.
        /// </summary>
        /// <returns>The <see cref="IOpenFileDialog"/></returns>
        IOpenFileDialog CreateOpenFileDialog();

        /// <summary>
        /// Creates the folder selection dialog.
        /// </summary>
        /// <returns>The <see cref="ISelectDirectoryDialog"/>.</returns>
        ISelectDirectoryDialog CreateSelectDirectoryDialog();

        /// <summary>
        /// Creates the profile window. It is parameterless, so any data the window shows must be
        /// supplied through IProfileWindow after creation.
        /// </summary>
        IProfileWindow CreateProfileWindow();

        /// <summary>
        /// Creates a check box tree item with the given display name. The tag is typed as object,
        /// so any value can ride along with the item, and readers must cast it back to the type
        /// they stored.
        /// </summary>
        ICheckBoxTreeViewItem CreateCheckBoxTreeItem(string name, object tag);

        /// <summary>
        /// Creates the BI deployment control. As with the other Create*Control members, a fresh
        /// instance is requested on each call.
        /// </summary>
        IBIDeploymentControl CreateBiDeploymentControl();

        /// <summary>
        /// Creates the folder selection window. This is a separate member from
        /// CreateSelectDirectoryDialog and returns a different interface type.
        /// </summary>
        IFolderSelectionWindow CreateFolderSelectionWindow();

        /// <summary>
        /// Creates the dry run with layers wizard. It takes no arguments, so its inputs must be set
        /// through IDryRunWithLayersWizard.
        /// </summary>
        IDryRunWithLayersWizard CreateDryRunWithLayersWizard();

        /// <summary>
        /// Sets the owner of one window to another. The child comes first and the parent second, so
        /// swapping the two arguments compiles but reverses the relationship.
        /// </summary>
        void SetWindowOwner(IManagementWindow child, IManagementWindow parent);

		/// <summary>
		/// Creates a Disaster Recovery window.
		/// </summary>
		IDisasterRecoveryFlowSelectionWindow CreateDisasterRecoveryWindow();
        /// <summary>
        /// Creates the upload progress window. The owner is passed in at creation rather than set
        /// afterwards through SetWindowOwner.
        /// </summary>
        IUploadProgressWindow CreateUploadProgressWindow(IManagementWindow owner);
        /// <summary>
        /// Creates the wait-for-client-refresh window, with its owner fixed at creation just as for
        /// the upload progress window.
        /// </summary>
        IWaitForClientRefreshWindow CreateWaitForClientRefreshWindow(IManagementWindow owner);

        /// <summary>
        /// Creates a run CVD integrity wizard. Both this member and
        /// CreateRunCvdIntegrityReportWizard return IRunCvdIntegrityWizard, so callers depending on
        /// one of them need to keep using that same member.
        /// </summary>
        IRunCvdIntegrityWizard CreateRunCvdInterityWizard();

        #endregion

        /// <summary>
        /// Device provisioning wizard.
        /// </summary>
        IDeviceProvisioningWizard CreateDeviceProvisioningWizard();

        /// <summary>
        /// Creates the force upload wizard. It is declared outside the Windows region but follows
        /// the same parameterless creation pattern as the other wizards.
        /// </summary>
        IForceUploadWizard CreateForceUploadWizard();

        /// <summary>
        /// Creates the program files diff wizard. Its inputs are set through IProgramFileDiffWizard
        /// after creation.
        /// </summary>
        IProgramFileDiffWizard CreateProgramsDiffWizard();
        
        /// <summary>
        /// Creates the standalone license window. It takes no arguments.
        /// </summary>
        IMirageLicenseStandaloneWindow CreateMirageLicenseStandaloneWindow();

        /// <summary>
        /// Creation of a potential BRs window 
        /// </summary>
        IPotentialBrsWindow CreatePotentialBrsWindow();

        /// <summary>
        /// Creates the alarm properties window.
        /// </summary>
        /// <returns>The <see cref="IManagementWindow"/> instance.</returns>
        IManagementWindow CreateAlarmPropsWindow();
    }
}
