namespace Ralsalia.Management.ClientLogic.Views
{
    using System;
    using System.Collections.Generic;
    using Ralsalia.Common;
    using Ralsalia.Common.SerializedObjects;
    using global::Management.ClientCommon;
    using global::Management.ClientCommon.Presenters;
    using global::Management.ClientCommon.Views;
    using Ralsalia.Management.ClientLogic.Presentation;
    using Ralsalia.Management.Common;

    /// <summary>
    /// A list view which displays all Profiles known to the server.
    /// </summary>
    public class ProfileListView : StandardListView<ProfileInfo>, IProfileListView
    {
        /// <summary>
        /// Null until InitializeActions runs. OnSelectionChanged checks for null, so a selection
        /// made before then is harmless.
        /// </summary>
        private IClientAction showAction;

        /// <summary>
        /// Stays null when the user lacks the DeleteProfile right, so no remove action is ever
        /// enabled.
        /// </summary>
        private IClientAction removeAction;

        /// <summary>
        /// Raised when the user wants to show a profile properties
        /// </summary>
        public event Action<ProfileInfo> ShowProperties;

        /// <summary>
        /// Raised when the user wants to edit a profile
        /// </summary>
        public event Action<ProfileInfo> EditProfile;

        /// <summary>
        /// Raised when the user wants to add a Profile.
        /// </summary>
        public event Action AddProfile;

        /// <summary>
        /// Raised when the user wants to remove Profile(s).
        /// </summary>
        public event Action<IList<ProfileInfo>> RemoveProfiles;

        /// <summary>
        /// Gets the columns that should be initialized by default.
        /// </summary>
        protected override IList<ColumnInfo> DefaultColumns
        {
            get
            {
                // A new list is built on every read, so callers can change the result without
                // affecting later reads. The id column starts hidden.
                return new List<ColumnInfo>()
                {
                    new IdColumn(false), 
                    new NameColumn(), 
                    new DescriptionColumn()
                };
            }
        }

        /// <summary>
        /// Gets the name of the type.
        /// </summary>
        /// <param name="isMultiple">if set to <c>true</c> [is multiple types].</param>
        protected override string GetTypeName(bool isMultiple)
        {
            return isMultiple ? ManagementStrings.profiles() : ManagementStrings.profile();
        }

        /// <summary>
        /// The logical component must call this method to allow initializing the logic.
        /// </summary>
        public override IPresenter OnInitialize()
        {
            // This must be set before base.OnInitialize, which is expected to read the default
            // sort when it builds the page properties used below.
            this.DefaultSortBy = new NameColumn().SortProperty;

            base.OnInitialize();

            PagingModel<ProfileInfo, ProfileId> model = new PagingModel<ProfileInfo, ProfileId>(
                SnapIn.ManagementApi(this.ViewEnvironment.ServerIP).CreateProfilesQuery(), 
                this.PageProperties,
                new ProfileInfoIdentityComparer(),
                new ProfileInfoContentComparer(this),
                new ProfileIdentityExtractor(),
                new ReflectionObjectCopier<ProfileInfo>());

            // The last argument is passed as null. Unlike the CVD presenter, this presenter gets
            // no timer here.
            ProfileListPresenter presenter = new ProfileListPresenter(
                this, 
                SnapIn.ManagementApi(this.ViewEnvironment.ServerIP),
                model, 
                null);

            // Actions are created after the presenter, so showAction and removeAction stay null
            // until this point.
            InitializeActions();

            return presenter;
        }

        /// <summary>
        /// Raises the <see cref="E:SelectionChanged"/> event.
        /// </summary>
        protected override void OnSelectionChanged()
        {
            base.OnSelectionChanged();

            IList<ProfileInfo> objectsSelected = this.GetSelectedDomainObjects();

            if (this.showAction != null)
            {
                // Properties works on one profile only, because the handlers read just element [0]
                // of the selection.
                this.showAction.Enabled = (objectsSelected.Count == 1);
            }

            if (this.removeAction != null)
            {
                // Remove accepts any number of selected profiles, from one up.
                this.removeAction.Enabled = (objectsSelected.Count > 0);
            }
        }

        /// <summary>
        /// Initializes the context menus and the toolbar actions.
        /// </summary>
        protected virtual void InitializeActions()
        {
            // Each action is gated on the user's right on this server. Without the right the
            // action is never added, rather than added and disabled.
            if (UserActionPermissions.ActionPermission(this.ViewEnvironment.ServerIP, UserActions.AddProfile))
            {
                IClientAction addAction = this.AddTreeViewNodeAndToolbarAction(ManagementStrings.Add(), ManagementStrings.Add(), this.OnAddProfileAction, ToolbarIcon.Add);
                // Add does not depend on the selection, so it is enabled at once.
                addAction.Enabled = true;
            }

            this.showAction = this.AddListViewItemContextMenuAndToolbarAction(ManagementStrings.Properties(), this.OnShowPropertiesAction, ToolbarIcon.Props);

            if (UserActionPermissions.ActionPermission(this.ViewEnvironment.ServerIP, UserActions.RemoveProfile))
            {
                // The separator is added only together with the remove action, so it never stands
                // alone.
                this.AddTreeViewActionSeparator();

                this.removeAction = this.AddListViewItemContextMenuAndToolbarAction(ManagementStrings.DeleteProfile(), this.OnRemoveAction, ToolbarIcon.Delete);
            }
        }

        /// <summary>
        /// The same action edits when the user may modify profiles and only shows properties
        /// otherwise. Both read element [0], so at least one profile must be selected.
        /// </summary>
        private void OnShowPropertiesAction()
        {
            if (UserActionPermissions.ActionPermission(this.ViewEnvironment.ServerIP, UserActions.EditProfile))
            {
                if (this.EditProfile != null)
                {
                    this.EditProfile(this.GetSelectedDomainObjects()[0]);
                }
            }
            else
            {
                if (this.ShowProperties != null)
                {
                    this.ShowProperties(this.GetSelectedDomainObjects()[0]);
                }
            }
        }

        /// <summary>
        /// Called when [selected item activated].
        /// </summary>
        /// <param name="item">The selected item.</param>
        protected override void RowDefaultAction(ProfileInfo item)
        {
            // Activating a row runs the Properties path, so the ModifyProfile check applies to it
            // too.
            this.OnShowPropertiesAction();
        }

        private void OnAddProfileAction()
        {
            if (this.AddProfile != null)
            {
                this.AddProfile();
            }
        }

        private void OnRemoveAction()
        {
            if (this.RemoveProfiles != null)
            {
                // The whole current selection is passed. Confirming the removal is left to the
                // subscriber.
                this.RemoveProfiles(this.GetSelectedDomainObjects());
            }
        }

        /// <summary>
        /// Shows the confirm action message.
        /// </summary>
        /// <param name="action">The action.</param>
        /// <returns></returns>
        public bool ShowConfirmActionMessage(object action)
        {
            // This assumes a non-empty selection. The first profile's name and the total count go
            // into the message.
            IList<ProfileInfo> profileInfos = this.GetSelectedDomainObjects();
            return this.ShowConfirmActionMessage(action, profileInfos[0].Name, profileInfos.Count, null);
        }

        /// <summary>
        /// Represents the IdColumn
        /// </summary>
        [Serializable]
        public class IdColumn : IDColumnInfo<ProfileInfo>
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="IdColumn"/> class.
            /// </summary>
            /// <param name="visible">if set to <c>true</c> instance is visible.</param>
            public IdColumn(bool visible)
                : base(ElementProperties.PROFILE_ID, visible)
            {
            }

            /// <summary>
            /// Calculates the presented string.
            /// </summary>
            /// <param name="item">The item.</param>
            protected override string InnerCalculatePresentedString(ProfileInfo item)
            {
                return item.ProfileId.ToString();
            }

            /// <summary>
            /// Makes a shallow copy of this column.
            /// </summary>
            public override ColumnInfo Clone()
            {
                // Visible is passed to the constructor and also set again in the initializer. The
                // copy keeps the user's display name, width and visibility.
                return new IdColumn(Visible)
                {
                    DisplayName = this.DisplayName,
                    Size = this.Size,
                    Visible = this.Visible
                };
            }
        }

        /// <summary>
        /// Represents the Name column.
        /// </summary>
        [Serializable]
        public class NameColumn : GenericColumnInfo<ProfileInfo>
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="NameColumn"/> class.
            /// </summary>
            public NameColumn()
                : base(ElementProperties.PROFILE_NAME, 120)
            {
            }

            /// <summary>
            /// Calculates the presented string.
            /// </summary>
            /// <param name="item">The item.</param>
            protected override string InnerCalculatePresentedString(ProfileInfo item)
            {
                // A null name shows as an empty string, so the column never holds null.
                return item.Name ?? string.Empty;
            }

            /// <summary>
            /// Makes a shallow copy of this column.
            /// </summary>
            public override ColumnInfo Clone()
            {
                return new NameColumn()
                {
                    DisplayName = this.DisplayName,
                    Size = this.Size,
                    Visible = this.Visible
                };
            }
        }

        /// <summary>
        /// Represents the Description column.
        /// </summary>
        [Serializable]
        public class DescriptionColumn : GenericColumnInfo<ProfileInfo>
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="DescriptionColumn"/> class.
            /// </summary>
            public DescriptionColumn()
                : base(ElementProperties.PROFILE_DESCRIPTION, 120)
            {
            }

            /// <summary>
            /// Calculates the presented string.
            /// </summary>
            /// <param name="item">The item.</param>
            protected override string InnerCalculatePresentedString(ProfileInfo item)
            {
                // A null description is returned as null, unlike NameColumn, which turns it into
                // an empty string.
                return item.Description;
            }

            /// <summary>
            /// Makes a shallow copy of this column.
            /// </summary>
            public override ColumnInfo Clone()
            {
                return new DescriptionColumn()
                {
                    DisplayName = this.DisplayName,
                    Size = this.Size,
                    Visible = this.Visible
                };
            }
        }

        /// <summary>
        /// A comparer for Profiles with the same id.
        /// </summary>
        public class ProfileInfoContentComparer : DefaultContentComparer<ProfileInfo>
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="ProfileInfoContentComparer"/> class.
            /// </summary>
            /// <param name="view">The view which provides the columns to be used in order to calculate the content.</param>
            public ProfileInfoContentComparer(IListView<ProfileInfo> view)
                : base(view)
            {
            }

            /// <summary>
            /// Returns a 32-bit signed integer hash code for the specified object.
            /// </summary>
            /// <param name="obj">The object for which to retrieve the hash code.</param>
            /// <returns>The hash code.</returns>
            public override int GetHashCode(ProfileInfo obj)
            {
                // Only the id is hashed. Profiles whose content differs can share a hash, and
                // DefaultContentComparer's equality tells them apart.
                return obj.ProfileId.GetHashCode();
            }
        }

        /// <summary>
        /// A comparer for Profiles.
        /// </summary>
        public class ProfileInfoIdentityComparer : IIdentityComparer<ProfileInfo>
        {
            /// <summary>
            /// Equalses the specified x.
            /// </summary>
            /// <param name="x">The x.</param>
            /// <param name="y">The y.</param>
            public bool Equals(ProfileInfo x, ProfileInfo y)
            {
                // Two nulls count as the same identity, and one null against a non-null does not.
                if (x == null && y == null)
                {
                    return true;
                }

                if (x == null || y == null)
                {
                    return false;
                }

                // Identity depends on ProfileId alone. A rename or a new description is still the
                // same row.
                return x.ProfileId.Equals(y.ProfileId);
            }

            /// <summary>
            /// Gets the hash code.
            /// </summary>
            /// <param name="obj">The obj.</param>
            /// <returns></returns>
            public long GetHashCode(ProfileInfo obj)
            {
                // The hash is the long id itself and is consistent with Equals. A null obj throws.
                return obj.ProfileId.Id;
            }
        }

        /// <summary>
        /// Extracts an Identity object from a profile.
        /// </summary>
        public class ProfileIdentityExtractor : IIdentityExtractor<ProfileInfo, ProfileId>
        {
            /// <summary>
            /// Extracts an Identity from a managementProfileInfo.
            /// </summary>
            /// <param name="element">The management profile info.</param>
            /// <returns>A ProfileId object, representing the identity of the managementProfileInfo.</returns>
            public ProfileId ExtractIdentity(ProfileInfo element)
            {
                return element.ProfileId;
            }
        }
    }
}
