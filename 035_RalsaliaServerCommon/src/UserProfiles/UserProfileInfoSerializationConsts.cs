/*
 * Holds the element names, attribute names and version numbers used to serialize user profile
 * info. The base names and the extended names are kept in separate regions.
 */
namespace Ralsalia.Server.Common.UserProfiles
{
    public static class UserProfileInfoSerializationConsts
    {
        #region Base info

        public const string ExtendedUserProfileListRootElementName = "ExtendedUserProfileInfos";

        public const string ExtendedUserProfileElementName = "ExtendedUserProfileInfo";

        public const string UserProfileElementName = "UserProfileInfo";
		public const string VersionAttributeName = "Version";
		public const int VersionOne = 1;
		public const int VersionTwo = 2;
		/// <summary>
		/// CurrentVersion is an alias for VersionTwo, so it has the value 2. A new format version
		/// needs its own constant, and this alias must then point to it.
		/// </summary>
		public const int CurrentVersion = VersionTwo;

		public const string DocumentsElementName = "Documents";
        public const string VideosElementName = "Videos";
        public const string PicturesElementName = "Pictures";
        public const string MusicElementName = "Music";
        public const string FolderElementName = "Folder";
        public const string FavoritesElementName = "Favorites";
        public const string DesktopElementName = "Desktop";
        public const string DisplayNameAttributeName = "DisplayName";
        public const string PathAttributeName = "Path";

        #endregion Base info

        #region Extended info

        /// <summary>
        /// The extended region adds only two attribute names, the local SID and the local user
        /// name, on top of the base names.
        /// </summary>
        public const string LocalSidAttributeName = "LocalSid";
        public const string LocalUserNameAttributeName = "LocalUser";

        #endregion Extended info
    }
}
