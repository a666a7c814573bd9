/*
 * Drives the profile dialog in three modes: adding a profile, editing one, and showing one
 * read-only. Each mode fetches folders from the management API asynchronously, builds a check-box
 * folder tree from them, fills the window and shows it as a dialog, while the device list subview
 * supplies the filter rules. Add and edit wire name, load, commit, close and filter-change
 * handlers to the window just before showing it, and OnClose detaches them. Edit keeps the
 * original folder ids and serialized filter, so its commit sends only the parts that changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Management.ClientCommon;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Management.ClientCommon.Windows;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Views;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public class ProfileWindowPresenter : AbstractPresenter, IProfileWindowPresenter
    {
        private readonly IProfileWindow profileWindow;
        private readonly IManagementApi managementApi;
        private readonly IPresenter devicePresenter;
        private readonly ISimpleDeviceListView simpleDeviceListView;
        /// <summary>
        /// selectedProfile, selectedProfileFolderIds and selectedProfileFilter hold the profile as
        /// it was loaded, and EditProfileCommit compares the form against them.
        /// </summary>
        private ProfileInfo selectedProfile;
        private IList<FolderId> selectedProfileFolderIds;
        private string selectedProfileFilter;
        public event Action<IProfileWindowPresenter> Closing;

        public ProfileWindowPresenter(string serverIp, IManagementSnapin snapin, IProfileWindow profileWindow) : base(serverIp, snapin)
        {
            this.profileWindow = profileWindow;
            managementApi = snapin.ManagementApi(serverIp);
            // The device list subview is created without being shown; AddProfile and SetFilter
            // call OnShow on it later.
            simpleDeviceListView = ClientEnvironment.InitSubviewStrategy().
                InitSubViewNoShow<SimpleDriversDeviceListView, ISimpleDeviceListView, ContainerInfo>(profileWindow.DeviceListControl, out devicePresenter, snapin, serverIp);
        }

        /// <summary>
        /// The subview strategy hands back the presenter as IPresenter, and this cast exposes its
        /// UserFilter, which holds the profile's filter rules.
        /// </summary>
        private ISimpleDeviceListPresenter DeviceListPresenter
        {
            get { return (ISimpleDeviceListPresenter)devicePresenter; }
        }

        public void AddProfile()
        {
            simpleDeviceListView.OnShow();
            IList<FolderInfo> folders = new List<FolderInfo>();
            // The first delegate assigns the captured folders list, and the second builds the tree
            // from that list with no folder ids preselected for a new profile. Handlers are
            // attached only after the folders are fetched, right before the dialog opens.
            ASyncInvoke<IList<FolderInfo>>(delegate { return folders = managementApi.ListAllFolders(); }
            , delegate(IList<FolderInfo> obj)
                  {
                      IList<ICheckBoxTreeViewItem> folderTree = FoldersTreeArranger.CreateTreeStructure(folders, new List<FolderId>());
                      profileWindow.FoldersTree = folderTree;
                      profileWindow.NameChanged += OnNameChange;
                      profileWindow.OnLoad += OnAddLoad;
                      profileWindow.OnCommit += AddProfileCommit;
                      profileWindow.Closing += OnClose;
                      devicePresenter.Transitioning += OnFilterChange;
                      Snapin.ShowDialog(profileWindow);
                  });
        }

        private void OnAddLoad()
        {
            // Running validation on load sets the OK button and error text before the user types
            // anything.
            OnNameChange();
            profileWindow.WindowTitle = ManagementStrings.AddProfile();
            profileWindow.WindowDescription = ManagementStrings.CreateANewProfile();
        }

        private void OnPropertiesLoad()
        {
            profileWindow.SetAsViewOnly();
            profileWindow.WindowTitle = ManagementStrings.ProfileProperties();
        }

        private void AddProfileCommit()
        {
            string name = profileWindow.ProfileName;
            string description = profileWindow.Description;
            // All inputs are read from the window before the API call is queued;
            // profileWindow.Close is passed as the follow-up and HandleException as the error
            // handler.
            IList<FolderId> folderIds = FoldersTreeArranger.GetSelectedFolderIds(profileWindow.FoldersTree);
            FilterExpression filter = DeviceListPresenter.UserFilter.GetQueryExpression();
            ASyncInvoke(delegate
                            {
                                managementApi.AddProfile(name, description, filter, folderIds);
                            }, profileWindow.Close, HandleException);
        }

        public void ShowProperties(ProfileInfo profileInfo)
        {
            // Only the load handler is attached here, and it puts the window in view-only mode; no
            // commit or validation handlers are wired.
            profileWindow.OnLoad += OnPropertiesLoad;
            SetFilter(profileInfo.Filter);
            selectedProfile = profileInfo;
            IList<FolderInfo> profileFolders = new List<FolderInfo>();
            IList<FolderInfo> allFolders = new List<FolderInfo>();
            // The callback builds the tree from the captured allFolders and checks the folders the
            // profile already has.
            ASyncInvoke(delegate
                            {
                                allFolders = managementApi.ListAllFolders();
                                profileFolders = managementApi.ListProfileFolders(selectedProfile.ProfileId);
                                return allFolders;
                            }, delegate
                                   (IList<FolderInfo> obj)
                                    {
                                        profileWindow.ProfileName = selectedProfile.Name;
                                        profileWindow.Description = selectedProfile.Description;
                                        IList<ICheckBoxTreeViewItem> folderTree = FoldersTreeArranger.
                                            CreateTreeStructure(allFolders,
                                                        profileFolders.Select(x => x.FolderId).ToList());
                                        profileWindow.FoldersTree = folderTree;
                                        Snapin.ShowDialog(profileWindow);
                                    });
        }

        #region Helper Methods
        public void SetFilter(FilterExpression filter)
        {
            // The filter expression is turned into filter-control rows, which become both the
            // presenter's UserFilter and the contents of the view's filter control.
            var userFilter = FilterHelper.GetFiltersControlRows(filter);
            DeviceListPresenter.UserFilter = userFilter;
            simpleDeviceListView.InitFilterControl(userFilter);
            simpleDeviceListView.OnShow();
        }
        #endregion

        public void EditProfile(ProfileInfo profileInfo)
        {
            selectedProfile = profileInfo;
            IList<FolderInfo> allFolders = new List<FolderInfo>();
            // Serializing the loaded filter gives a string baseline; EditProfileCommit serializes
            // the edited filter the same way and updates only if the strings differ.
            selectedProfileFilter = FilterExpressionSerializer.Serialize(profileInfo.Filter);
            SetFilter(profileInfo.Filter);
            ASyncInvoke(delegate
            {
                allFolders = managementApi.ListAllFolders();
                IList<FolderInfo> profileFolders = managementApi.ListProfileFolders(selectedProfile.ProfileId);
                // The profile's folder ids are saved as the baseline for EditProfileCommit and
                // also mark which tree nodes start checked.
                selectedProfileFolderIds = profileFolders.Select(x => x.FolderId).ToList();
                return selectedProfileFolderIds;
            }, delegate
                   (IList<FolderId> obj)
            {
                profileWindow.ProfileName = selectedProfile.Name;
                profileWindow.Description = selectedProfile.Description;
                IList<ICheckBoxTreeViewItem> folderTree = FoldersTreeArranger.CreateTreeStructure(allFolders, selectedProfileFolderIds);
                profileWindow.FoldersTree = folderTree;
                profileWindow.NameChanged += OnNameChange;
                profileWindow.OnLoad += OnEditLoad;
                profileWindow.OnCommit += EditProfileCommit;
                profileWindow.Closing += OnClose;
                devicePresenter.Transitioning += OnFilterChange;
                Snapin.ShowDialog(profileWindow);
            });
        }

        private void OnEditLoad()
        {
            OnNameChange();
            profileWindow.WindowTitle = ManagementStrings.EditProfile();
            profileWindow.WindowDescription = ManagementStrings.EditProfileProperties();
        }

        private void EditProfileCommit()
        {
            string name = profileWindow.ProfileName;
            string description = profileWindow.Description;
            IList<FolderId> formFolderIds = FoldersTreeArranger.GetSelectedFolderIds(profileWindow.FoldersTree);
            FilterExpression filter = DeviceListPresenter.UserFilter.GetQueryExpression();
            // Up to three API calls run in order: name and description, then folders, then filter,
            // each only when it differs from what was loaded. If nothing changed, no call is made
            // and profileWindow.Close is still the follow-up.
            ASyncInvoke(delegate
            {
                if (string.Compare(selectedProfile.Name, name) != 0 || string.Compare(selectedProfile.Description, description) != 0)
                {
                    managementApi.UpdateProfileInfo(selectedProfile.ProfileId, name, description);
                }
                if (!Compare(formFolderIds, selectedProfileFolderIds))
                {
                    managementApi.UpdateProfileFolders(selectedProfile.ProfileId, formFolderIds);
                }
                if (!FilterExpressionSerializer.Serialize(filter).Equals(selectedProfileFilter))
                {
                    managementApi.UpdateProfileFilter(selectedProfile.ProfileId, filter);
                }
            }, profileWindow.Close, HandleException);
        }

        private static bool Compare(ICollection<FolderId> l1, ICollection<FolderId> l2)
        {
            // Compares as sets, so order does not matter: [1, 2] and [2, 1] match, while [1, 2]
            // and [1, 3] differ because each has an id the other lacks. The count check rejects
            // lists of different length early.
            if (l1.Count != l2.Count)
            {
                return false;
            }
            return !(l1.Except(l2).Any() || l2.Except(l1).Any());
        }

        private void OnNameChange()
        {
            ValidateControl();
        }

        /// <summary>
        /// The bool from Transitioning is ignored; any filter change triggers validation.
        /// </summary>
        private void OnFilterChange(bool b)
        {
            ValidateControl();
        }

        private void ValidateControl()
        {
            // OK needs a name that is not only whitespace and at least one filter row. The three
            // branches pick the message for whichever part is missing; for example, a blank name
            // with two rules shows only the name-required message.
            bool nameProvided = !string.IsNullOrEmpty(profileWindow.ProfileName.Trim());
            bool queriesProvided = DeviceListPresenter.UserFilter.RowDescriptions.Count > 0;
            profileWindow.OkEnabled = nameProvided && queriesProvided;
            if (!nameProvided && !queriesProvided)
            {
                profileWindow.ErrorMessage = ManagementStrings.NameAndAtLeastOneRuleRequiredForDriverProfile();
                return;
            }
            if (nameProvided && !queriesProvided)
            {
                profileWindow.ErrorMessage = ManagementStrings.AtLeasOneRuleRequiredForDriverProfile();
                return;
            }
            if (!nameProvided && queriesProvided)
            {
                profileWindow.ErrorMessage = ManagementStrings.NameRequiredForDriverProfile();
                return;
            }
            profileWindow.ErrorMessage = string.Empty;
        }

        private void OnClose(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Every handler that any mode may have attached is removed, whichever mode opened the
            // window, and then listeners to this presenter's Closing are told it is closing.
            profileWindow.Closing -= OnClose;
            profileWindow.OnCommit -= AddProfileCommit;
            profileWindow.OnCommit -= EditProfileCommit;
            profileWindow.NameChanged -= OnNameChange;
            profileWindow.OnLoad -= OnAddLoad;
            profileWindow.OnLoad -= OnEditLoad;
            profileWindow.OnLoad -= OnPropertiesLoad;
            devicePresenter.Transitioning -= OnFilterChange;
            if (Closing != null)
            {
                Closing(this);            
            }
        }

        private void HandleException(Exception e)
        {
            // Only management server faults are shown, as the window's error text; any other
            // exception is rethrown.
            if (!(e is FaultException<ManagementServerFaultCode>))
            {
                throw e;
            }
            string errString = GetErrString(e);
            profileWindow.ErrorMessage =  errString ?? string.Empty;
        }
    }
}
