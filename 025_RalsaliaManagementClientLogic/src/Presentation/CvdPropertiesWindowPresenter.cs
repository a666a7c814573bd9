/*
 * Drives the properties dialog for one CVD. The constructor hooks the window's set-drivers and
 * closing events and creates child presenters for the comment and user-binding controls. Show
 * collects groups, inventory, container profile, user bindings, permissions, driver presence and
 * app layers in one asynchronous step. The completion step then fills the window, shows it as a
 * dialog and runs the close action. When the window closes, the comment presenter is closed and
 * both window event handlers are removed.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Windows;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public class CvdPropertiesWindowPresenter : AbstractPresenter, ICVDPropertiesWindowPresenter
    {
        #region Members
        private readonly IManagementApi api;
        private readonly ICvdPropertiesWindow cvdPropertiesWindow;
        private readonly ManagementCvdInfo cvd;
        private readonly bool showAll;
        private readonly ICvdUserBindingControlPresenter cvdUserBindingControlPresenter;
        private readonly ICVDCommentControlPresenter cvdCommentPresenter;
        private Action onCloseAction;
        private readonly IValidateAndExecuteWizardPresenter setDriverLibraryPresenter;
        #endregion

        #region Constructors

        public CvdPropertiesWindowPresenter(string serverIP, 
            IManagementSnapin snapin, 
            IManagementApi api, 
            ICvdPropertiesWindow cvdPropertiesWindow, 
            ManagementCvdInfo cvd, 
            bool showAll,
            IValidateAndExecuteWizardPresenter setDriverLibraryPresenter)
            : base(serverIP, snapin)
        {
            this.api = api;
            this.cvdPropertiesWindow = cvdPropertiesWindow;
            this.cvd = cvd;
            this.showAll = showAll;
            this.setDriverLibraryPresenter = setDriverLibraryPresenter;
            // Both handlers subscribed here are removed again in OnClose, which unsubscribes
            // itself as well.
            cvdPropertiesWindow.SetDriversClicked += SetCvdDrivers;
            cvdPropertiesWindow.Closing += OnClose;
            cvdCommentPresenter = ClientEnvironment.CreateCvdCommentControlPresenter(serverIP, snapin, api, cvdPropertiesWindow.CvdCommentControl, cvd);
            cvdUserBindingControlPresenter = ClientEnvironment.CreateCvdUserBindingControlPresenter(serverIP, snapin, api, cvdPropertiesWindow.CvdUserBindingControl, cvd);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Sets the container profile drivers.
        /// </summary>
        private void SetCvdDrivers()
        {
            // The helper takes a list, so the single CVD is wrapped in a one-element list.
            SetDriverLibraryHelper.SetDriverLibrary(Snapin, new List<ManagementCvdInfo> { cvd }, setDriverLibraryPresenter, cvdPropertiesWindow);
        }

        private void OnClose(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Only the comment presenter is closed here; the user-binding presenter gets no close
            // call in this class.
            cvdCommentPresenter.Close();
            cvdPropertiesWindow.Closing -= OnClose;
            cvdPropertiesWindow.SetDriversClicked -= SetCvdDrivers;
        }
        #endregion

        #region ICVDPropertiesWindowPresenter

        public void Show(Action closeAction)
        {
            onCloseAction = closeAction;
            MachineInventory inventory = null;
            IList<AdGroupInfo> groups = null;
            IList<CvdUserBinding> userBindings = null;
            ContainerDriverInfo containerPofileInfo = null;
            IList<BaseImageInfo> appLayers = null;
            bool drivers = false;
            // These locals are shared by both lambdas below: the first lambda assigns them and the
            // second reads them.
            var driverLibraryPermissions = true;
            var layersPermissions = true;
            
            if (closeAction != null)
            {
                ItemChanged += closeAction;
            }

            ASyncInvoke(() =>
            {
                // With no container, groups become an empty list and the profile info stays null,
                // so no server call is made for either.
                groups = cvd.ContainerId == null ? new List<AdGroupInfo>() : api.ListAdGroups(cvd.ContainerId);
                inventory = api.GetCVDMachineInventory(cvd.PvdId);
                containerPofileInfo = cvd.ContainerId == null ? null : api.GetContainerProfileInfo(cvd.ContainerId);
                userBindings = api.ListCvdUsers(cvd.PvdId);
                driverLibraryPermissions = UserActionPermissions.ActionPermission(serverIP, UserActions.ViewDriverStore);
                layersPermissions = UserActionPermissions.ActionPermission(serverIP, UserActions.AssignBaseImage);
                // Whether drivers exist is queried only for a CVD with a container and a user
                // allowed to view the driver store; otherwise drivers stays false.
                if (cvd.ContainerId != null && driverLibraryPermissions)
                {
                    drivers = api.DriversExists();
                }
                // Without the assign-base-image permission, appLayers stays null and
                // layersPermissions false is passed to Init.
                if (layersPermissions)
                {
                    appLayers = api.GetAppLayers(cvd.PvdId);    
                }
            },
            () =>
            {
                // The button is enabled when the user lacks driver-store permission or drivers
                // exist. For example, with permission and no drivers, true and false give
                // disabled; without permission it is always enabled.
                cvdPropertiesWindow.SetDriversEnabled = !driverLibraryPermissions || drivers;
                cvdUserBindingControlPresenter.SetCvdUsersBinding(userBindings);
                cvdPropertiesWindow.Init(cvd, inventory, showAll, groups, containerPofileInfo, appLayers, layersPermissions);
                
                // The close action runs only after ShowDialog returns.
                Snapin.ShowDialog(cvdPropertiesWindow);
                if (onCloseAction != null)
                {
                    onCloseAction();
                }
            });
        }

        public event Action ItemChanged
        {
            add
            { }
            remove
            { }
        }
        #endregion ICVDPropertiesWindowPresenter
    }
}
