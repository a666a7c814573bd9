/*
 * Lists profiles and handles the view's show, edit, add and remove requests. Remove asks for
 * confirmation, deletes the profiles by id asynchronously and rebuilds the list. Show, edit and
 * add each create a new profile window presenter. Edit and add subscribe to its Closing event so
 * the list is rebuilt when that window closes, while viewing properties does not rebuild. Close
 * unhooks the four view events before the base closes.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Ralsalia.Management.ClientLogic.Views;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public class ProfileListPresenter : SimpleListPresenter<ProfileInfo>
    {
        private readonly IProfileListView profileListView;
        private readonly IManagementApi api;

        public ProfileListPresenter(IProfileListView profileListView, IManagementApi api,
                                    IPagingModel<ProfileInfo> pagingModel, Timer timer)
            : base(profileListView, pagingModel, timer)
        {
            this.profileListView = profileListView;
            this.api = api;

            profileListView.ShowProperties += ShowProperties;
            profileListView.EditProfile += EditProfile;
            profileListView.AddProfile += AddProfile;
            profileListView.RemoveProfiles += RemoveProfiles;
        }

        private void RemoveProfiles(IList<ProfileInfo> profiles)
        {
            // Declining the confirmation sends nothing to the server.
            var showConfirmActionMessage = profileListView.ShowConfirmActionMessage(ManagementStrings.delete());
            if (showConfirmActionMessage)
            {
                // RebuildView is passed as the completion delegate, so the list is refreshed after
                // the removal call.
                ASyncInvoke(delegate { api.RemoveProfiles(GetProfileIds(profiles)); }, RebuildView);
            }
        }

        /// <summary>
        /// The ids keep the order of the input profiles, and an empty input gives an empty list.
        /// </summary>
        private static IList<ProfileId> GetProfileIds(IEnumerable<ProfileInfo> profiles)
        {
            List<ProfileId> ids = new List<ProfileId>();
            foreach (var profileInfo in profiles)
            {
                ids.Add(profileInfo.ProfileId);
            }
            return ids;
        }

        public override void Close()
        {
            profileListView.ShowProperties -= ShowProperties;
            profileListView.EditProfile -= EditProfile;
            profileListView.AddProfile -= AddProfile;
            profileListView.RemoveProfiles -= RemoveProfiles;
            base.Close();
        }

        private void ShowProperties(ProfileInfo profileInfo)
        {
            // No Closing handler is attached here, so closing a properties window does not refresh
            // the list.
            IProfileWindowPresenter profileWindowPresenter =
                ClientEnvironment.CreateProfileWindowPresenter(serverIP, Snapin);
            profileWindowPresenter.ShowProperties(profileInfo);
        }

        private void EditProfile(ProfileInfo profileInfo)
        {
            IProfileWindowPresenter profileWindowPresenter =
                ClientEnvironment.CreateProfileWindowPresenter(serverIP, Snapin);
            profileWindowPresenter.Closing += CloseWindow;
            profileWindowPresenter.EditProfile(profileInfo);
        }

        private void AddProfile()
        {
            IProfileWindowPresenter profileWindowPresenter =
                ClientEnvironment.CreateProfileWindowPresenter(serverIP, Snapin);
            profileWindowPresenter.Closing += CloseWindow;
            profileWindowPresenter.AddProfile();
        }
        /// <summary>
        /// The handler unsubscribes itself before rebuilding, so the list presenter no longer
        /// listens to that window presenter.
        /// </summary>
        private void CloseWindow(IProfileWindowPresenter presenter)
        {
            presenter.Closing -= CloseWindow;
            RebuildView();
        }
    }
}
