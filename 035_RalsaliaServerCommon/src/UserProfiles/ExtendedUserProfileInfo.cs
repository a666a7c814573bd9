using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.UserProfiles
{
    /// <summary>
    /// A user profile's folders together with the local user they belong to.
    /// </summary>
    public class ExtendedUserProfileInfo
    {
        public ExtendedUserProfileInfo(string localSid, string localUserName, UserProfileInfo profileInfo)
        {
            LocalSid = localSid;
            LocalUserName = localUserName;
            ProfileInfo = profileInfo;
        }

        public string LocalSid { get; private set; }
        public string LocalUserName { get; private set; }
        public UserProfileInfo ProfileInfo { get; private set; }

        /// <summary>
        /// The profile as a desktop reports it, for a desktop that gets it back.
        /// </summary>
        public UserProfile ToUserProfile()
        {
            return new UserProfile
            {
                Sid = LocalSid,
                UserName = LocalUserName,
                Documents = UserProfileInfo.ToShellLibrary(ProfileInfo.Documents),
                Videos = UserProfileInfo.ToShellLibrary(ProfileInfo.Videos),
                Pictures = UserProfileInfo.ToShellLibrary(ProfileInfo.Pictures),
                Music = UserProfileInfo.ToShellLibrary(ProfileInfo.Music),
                Favorites = UserProfileInfo.ToShellFolder(ProfileInfo.Favorites),
                Desktop = UserProfileInfo.ToShellFolder(ProfileInfo.Desktop)
            };
        }
    }
}
