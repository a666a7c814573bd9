/*
 * Hosts the common-tasks panel and turns its button events into wizard launches against one
 * management server. On initialization the view takes the panel from the view environment,
 * subscribes nine handlers, sets each button's enabled flag from the user's action permissions,
 * and obtains the API client that every wizard receives. Each handler builds a presenter with a
 * new form from the form factory and shows it, and several forward the presenter's navigation
 * request to the tree. Close removes the same nine subscriptions before raising the closing
 * notification.
 */
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Ralsalia.Management.Common;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Windows;
using Management.ClientCommon.Wizards;
using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Management.ClientLogic.WizardPresenters;

namespace Ralsalia.Management.ClientLogic.Views
{
    /// <summary>
    /// A task panel view that also acts as a tree node view, so it can ask the tree to move to
    /// another node after a wizard finishes.
    /// </summary>
    public class CommonTaskView : ManagementView, ITreeNodeView
    {
        private ICommonTasksControl commonTasksControl;
        /// <summary>
        /// Assigned only at the end of OnInitialize and then passed to every presenter these
        /// handlers create.
        /// </summary>
        private IManagementApi managementApi;
        /// <summary>
        /// Kept in a field only so that OnRebaseWizardClose can reach the same presenter to detach
        /// its handlers.
        /// </summary>
        private IRebaseWizardPresenter rebaseWizardPresenter;
        /// <summary>
        /// The panel is cast from the environment's container control, so the environment must hold
        /// an ICommonTasksControl before this runs. Permissions are read after the subscriptions,
        /// and the method returns no presenter of its own.
        /// </summary>
        public override IPresenter OnInitialize()
        {
            this.commonTasksControl = (ICommonTasksControl)ViewEnvironment.ContainerControl;
            this.commonTasksControl.Day0Wizard += this.OnDay0Wizard;
            this.commonTasksControl.CaptureBaseLayerWizard += this.OnCaptureBaseLayerWizard;
            this.commonTasksControl.CaptureAppLayerWizard += this.OnCaptureAppLayerWizard;
            this.commonTasksControl.DisasterRecoverySelection += this.OnDisasterRecoverySelection;
            this.commonTasksControl.RebaseWizard += this.OnRebaseWizard;
            this.commonTasksControl.AssignBIWizard += this.OnAssignBIWizard;
            this.commonTasksControl.MigrateWizard += this.OnMigrationWizard;
            this.commonTasksControl.DeviceProvisioningWizard += this.OnDeviceProvisioningWizard;
            this.commonTasksControl.ModifyAppLayersWizard += this.OnModifyAppLayersWizard;
            this.LoadPermissions();

            this.managementApi = SnapIn.ManagementApi(ViewEnvironment.ServerIP);
            return null;
        }
        /// <summary>
        /// Mirrors OnInitialize handler for handler, so a subscription added there needs a matching
        /// removal here or the panel keeps a reference to this view.
        /// </summary>
        public override void Close()
        {
            this.commonTasksControl.Day0Wizard -= this.OnDay0Wizard;
            this.commonTasksControl.CaptureBaseLayerWizard -= this.OnCaptureBaseLayerWizard;
            this.commonTasksControl.CaptureAppLayerWizard -= this.OnCaptureAppLayerWizard;
            this.commonTasksControl.DisasterRecoverySelection -= this.OnDisasterRecoverySelection;
            this.commonTasksControl.RebaseWizard -= this.OnRebaseWizard;
            this.commonTasksControl.AssignBIWizard -= this.OnAssignBIWizard;
            this.commonTasksControl.MigrateWizard -= this.OnMigrationWizard;
            this.commonTasksControl.DeviceProvisioningWizard -= this.OnDeviceProvisioningWizard;
            this.commonTasksControl.ModifyAppLayersWizard -= this.OnModifyAppLayersWizard;
            this.InvokeClosing();
        }

        /// <summary>
        /// The setter writes both the local field and the base property, so the typed environment
        /// and the one the base class sees stay the same object.
        /// </summary>
        public ITreeNodeViewEnvironment ViewEnvironment
        {
            get
            {
                return this.viewEnvironment;
            }
            set
            {
                this.viewEnvironment = value;
                base.ViewEnvironment = value;
            }
        }

        #region Permissions
        /// <summary>
        /// Each flag asks for permission on the current server, and several buttons share one
        /// action: both capture buttons use CaptureLayer; Day0, rebase and provisioning use
        /// AssignDevice; assign, migrate and modify use AssignBaseImage.
        /// </summary>
        private void LoadPermissions()
        {
            this.commonTasksControl.Day0WizardEnabled = UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.AssignDevice);
            this.commonTasksControl.CaptureBaseLayerWizardEnabled = UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.CaptureLayer);
            this.commonTasksControl.CaptureAppLayerWizardEnabled = UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.CaptureLayer);
            this.commonTasksControl.RestoreWizardEnabled = UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.RestoreDevice);
            this.commonTasksControl.RebaseWizardEnabled = UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.AssignDevice);
            this.commonTasksControl.AssignBiWizardEnabled = UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.AssignBaseImage);
            this.commonTasksControl.MigrateWizardEnabled = UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.AssignBaseImage);
            this.commonTasksControl.DeviceProvisioningButtonEnabled = UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.AssignDevice);
            this.commonTasksControl.ModifyAppLayersWizardEnabled = UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.AssignBaseImage);
        }
        #endregion 
        #region Wizards

        private void OnDay0Wizard()
        {
            IAssignNewCvdWizardPresenter presenter = ClientEnvironment.CreateAssignNewMassCvdWizardPresenter(ServerIP, SnapIn, managementApi);
            presenter.Show();
        }

        /// <summary>
        /// Subscribes to GoToView so the capture wizard can move the tree to another node through
        /// OnGoToTaskView.
        /// </summary>
        private void OnCaptureBaseLayerWizard()
        {
            ICaptureWizardPresenter presenter = new CaptureWizardPresenter(viewEnvironment.ServerIP, viewEnvironment.Snapin, ClientEnvironment.FormFactory.CreateCaptureWizard(), managementApi, null);
            presenter.GoToView += this.OnGoToTaskView;
            presenter.Show();
        }

        private void OnCaptureAppLayerWizard()
        {
            IAssignNewCvdWizardPresenter presenter = new AssignNewCvdWizardPresenter(viewEnvironment.ServerIP, viewEnvironment.Snapin, true, false, ClientEnvironment.FormFactory.CreateAssignNewCvdWizard(), managementApi, ClientEnvironment.GetFileServices());
            // Set after construction and before Show, so the assign wizard opens limited to app
            // layer capture.
            presenter.AppLayerCaptureOnly = true;
            presenter.GoToView += this.OnGoToTaskView;
            presenter.Show();
        }

        private void OnDisasterRecoverySelection()
        {
            IDisasterRecoveryFlowSelectionWindow selectionWindow = ClientEnvironment.FormFactory.CreateDisasterRecoveryWindow();

            // ShowDialog returns a nullable bool, and only an explicit true continues. False or
            // null closes the selection without starting any wizard.
            bool? openSelectionWindow = ViewEnvironment.Snapin.ShowDialog(selectionWindow);
            if (openSelectionWindow == true)
            {
                // Replacing the hard disk goes to the restore wizard in ReplaceDisk mode. Any
                // other choice falls through to the rebase wizard in DR mode.
                if (selectionWindow.IsReplaceHardDiskSelected)
                {
                    var restoreWizardPresenter = ClientEnvironment.CreateRestoreWizardPresenter(viewEnvironment.ServerIP, viewEnvironment.Snapin, managementApi, RestoreWizardMode.ReplaceDisk);
                    restoreWizardPresenter.Show();
                }
                else
                {
                    OnRebaseWizard(RebaseWizardMode.DR);
                }
            }
        }

        /// <summary>
        /// The panel's rebase button has no arguments, so this overload fixes the mode to HW. The
        /// disaster recovery path calls the overload below with DR instead.
        /// </summary>
        private void OnRebaseWizard()
        {
            this.OnRebaseWizard(RebaseWizardMode.HW);
        }

        /// <summary>
        /// Builds a machine name presenter for the same server and API and passes it, along with
        /// the mode, into the rebase presenter.
        /// </summary>
        private void OnRebaseWizard(RebaseWizardMode mode)
        {
            IRebaseWizard wizardForm = ClientEnvironment.FormFactory.CreateRebaseWizard();
            IMachineNamePresenter machineNamePresenter = new MachineNamePresenter(this.SnapIn, managementApi, this.ServerIP);
            this.rebaseWizardPresenter = new RebaseWizardPresenter(viewEnvironment.ServerIP, viewEnvironment.Snapin, wizardForm, managementApi, machineNamePresenter, mode, ClientEnvironment.GetFileServices());
            rebaseWizardPresenter.GoToView += this.OnGoToTaskView;
            // AfterWizard is the signal used to undo both subscriptions made here, so the
            // presenter in the field does not keep calling back into this view.
            rebaseWizardPresenter.AfterWizard += this.OnRebaseWizardClose;
            rebaseWizardPresenter.Show();
        }

        /// <summary>
        /// Uses the presenter stored in the field, so it detaches whichever rebase presenter was
        /// created last.
        /// </summary>
        private void OnRebaseWizardClose()
        {
            rebaseWizardPresenter.AfterWizard -= this.OnRebaseWizardClose;
            rebaseWizardPresenter.GoToView -= this.OnGoToTaskView;
        }

        private void OnAssignBIWizard()
        {
            IAssignBIWizardPresenter presenter = new AssignBiWizardPresenter(viewEnvironment.ServerIP, viewEnvironment.Snapin, ClientEnvironment.FormFactory.CreateAssignBiWizard(), managementApi, ClientEnvironment.GetFileServices());
            presenter.Show();
        }

        /// <summary>
        /// The migrate presenter is held through the assign interface, and unlike the assign wizard
        /// it also gets a machine name presenter.
        /// </summary>
        private void OnMigrationWizard()
        {
            var machineNamePresenter = new MachineNamePresenter(this.SnapIn, this.managementApi, this.ServerIP);
            IAssignBIWizardPresenter presenter = new MigrateWizardPresenter(viewEnvironment.ServerIP, viewEnvironment.Snapin, ClientEnvironment.FormFactory.CreateMigrateWizard(), managementApi, ClientEnvironment.GetFileServices(), machineNamePresenter);
            presenter.Show();
        }

        /// <summary>
        /// Gets its own machine name presenter for this server, as the rebase and migrate handlers
        /// do.
        /// </summary>
        private void OnDeviceProvisioningWizard()
        {
            IMachineNamePresenter machineNamePresenter = new MachineNamePresenter(this.SnapIn, managementApi, this.ServerIP);
            IDeviceProvisioningWizardPresenter presenter = new DeviceProvisioningWizardPresenter(viewEnvironment.ServerIP, viewEnvironment.Snapin, ClientEnvironment.FormFactory.CreateDeviceProvisioningWizard(), managementApi, machineNamePresenter, ClientEnvironment.GetFileServices());
            presenter.Show();
        }

        private void OnModifyAppLayersWizard()
        {
            IUpdateLayersWizardPresenter presenter = new UpdateLayersWizardPresenter(viewEnvironment.ServerIP, viewEnvironment.Snapin, ClientEnvironment.FormFactory.CreateModifyLayersWizard(), managementApi, ClientEnvironment.GetFileServices());
            presenter.Show();
        }
        #endregion 

        /// <summary>
        /// Shared target for the GoToView events of the capture, app layer capture and rebase
        /// presenters. It hands the requested node type to the environment, which performs the
        /// navigation.
        /// </summary>
        private void OnGoToTaskView(NodeType nodeType)
        {
            this.ViewEnvironment.GoToNode(nodeType);
        }


        /// <summary>
        /// Backing field for the ViewEnvironment property; the wizard handlers read it directly for
        /// the server address and snap-in.
        /// </summary>
        ITreeNodeViewEnvironment viewEnvironment;
    }
}
