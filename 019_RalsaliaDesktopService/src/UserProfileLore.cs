/*
 * Collects Windows user profile directories once, at construction, from the ProfileList registry
 * key under HKEY_LOCAL_MACHINE, and serves them through getters. The constructor first derives
 * relative suffixes for local app data, roaming app data, internet cache and TEMP from the default
 * user's folder paths. It then reads the global ProfileList values and walks every profile subkey,
 * adding each ProfileImagePath and its suffix-joined subfolders to the any-user lists. Only when
 * the type is Full is each profile also sorted by SID into local, domain or builtin lists and the
 * domain SID-to-path map. All state is filled in the constructor; the getters return the internal
 * lists themselves, so callers see and can alter the same instances.
 */
using System;
using System.Collections.Generic;

using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Provides system user profiles directories.
    /// The param type specifies which directories will be frormed  - all or only non-service ones.
    /// </summary>
    public class UserProfileLore : IUserProfileLore
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof(UserProfileLore));
        /// <summary>
        /// Relative to HKEY_LOCAL_MACHINE; AddUserProfiles also joins each subkey name onto it to
        /// open the per-profile keys.
        /// </summary>
        private const string PROFILE_LIST_KEY = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";
        /// <summary>
        /// Opened under HKEY_USERS; its TEMP value is the template for every profile's TEMP folder.
        /// </summary>
        private const string SYSTEM_ENVIRONMENT_KEY = @"S-1-5-18\Environment";
        
        private const string TEMP_VALUE_NAME = "TEMP";
        
        // TEMP value begins with %USERPROFILE%\, so we mustn't forget to include the separator.
        private const string USER_PROFILE_PREFIX = "%USERPROFILE%\\";
        
        /// <summary>
        /// Read on the XP branch only; its value is a folder name joined onto ProfilesDirectory,
        /// whereas the Win7 "Default" value is used as a full path.
        /// </summary>
        private const string DEFAULT_USER_PROFILE_WINXP_VALUE_NAME = "DefaultUserProfile";
        private const string PROFILES_DIRECTORY_VALUE_NAME = "ProfilesDirectory";
        private const string PROFILE_IMAGE_PATH_VALUE_NAME = "ProfileImagePath";
        /// <summary>
        /// Also XP-only and joined onto ProfilesDirectory; "Public" below is the Win7 counterpart
        /// and is taken as a full path.
        /// </summary>
        private const string ALL_USERS_PROFILE_VALUE_NAME = "AllUsersProfile";
        private const string PUBLIC_PROFILE_VALUE_NAME = "Public";

        //gets the default user profile location
        private const string DEFAULT_USER_PROFILE_WIN7_VALUE_NAME = "Default";

        // Shell special folder ids (CSIDL values).
        private const int CSIDL_APPDATA = 26;
        private const int CSIDL_LOCAL_APPDATA = 28;
        private const int CSIDL_INTERNET_CACHE = 32;
        private const int CSIDL_COMMON_APPDATA = 35;
        private const int CSIDL_PROFILE = 40;

        /// <summary>
        /// Global locations filled by GetGlobalProfiles* and ClassifyUser; localServiceProfile
        /// stays null unless the type is Full and a subkey named S-1-5-19 is read.
        /// </summary>
        private string defaultUserProfile;
        private string localServiceProfile;
        private string profilesDirectory;
        private string programData;

        private UserProfileLoreType loreType;

        /// <summary>
        /// Relative paths from the default profile root to each special folder; a null suffix means
        /// it couldn't be derived, and the matching any-user list then gets no entries.
        /// </summary>
        private string localAppDataSuffix;
        private string roamingAppDataSuffix;
        private string temporaryInternetFilesSuffix;
        private string tempSuffix;

        /// <summary>
        /// defaultProfilePath is the base that GetSuffix strips; publicProfilePath is assigned only
        /// in GetGlobalProfilesWin7, so it stays null when IsXp is true.
        /// </summary>
        private string defaultProfilePath;
        private string publicProfilePath;
        /// <summary>
        /// One entry per readable ProfileList subkey in the first list; the derived lists gain an
        /// entry only when their suffix is non-null, so they are not index-aligned with
        /// anyUserProfilePaths.
        /// </summary>
        private List<string> anyUserProfilePaths = new List<string>();
        private List<string> anyUserLocalAppDataProfilePaths = new List<string>();
        private List<string> anyUserRoamingAppDataProfilePaths = new List<string>();
        private List<string> anyUserTempInternetFilesPaths = new List<string>();
        private List<string> anyUserTempPaths = new List<string>();
        
        /// <summary>
        /// Filled only in Full mode, except that the builtin lists also receive the global
        /// all-users or public profile in every mode.
        /// </summary>
        private List<string> domainUserProfilePaths = new List<string>();
        private List<string> builtinUserProfilePaths = new List<string>();
        private List<string> builtinUserLocalAppData = new List<string>();
        private List<string> localUserProfilePaths = new List<string>();

        /// <summary>
        /// SID and path pairs for domain profiles, in ProfileList order; CreateDomainUserProfileMap
        /// copies it to an array.
        /// </summary>
        private List<UserProfile> domainUserProfileMap = new List<UserProfile>();

        public UserProfileLore(UserProfileLoreType type)
        {
            loreType = type;
            // Suffixes must exist before BuildProfilePaths runs, because the global-profile
            // readers and TryAddUserProfile join them onto each profile path; reversing the calls
            // would leave every derived list empty.
            BuildSuffixes();
            BuildProfilePaths();
        }

        // The suffixes identify the relative location of specfic profile directories inside a user profile 
        // directory. Example: specific suffix - localAppData : <USER PROFILE DIRECTORY> \Local App Data
        // The anyuser* methods will return the absolute paths for these directories - any user.
        private void BuildSuffixes()
        {
            // Must be set before the GetSuffix calls below, which strip this prefix.
            defaultProfilePath = T.Self.GetSpecialFolderAsDefaultUser(CSIDL_PROFILE);
            localAppDataSuffix = GetSuffix(CSIDL_LOCAL_APPDATA);
            roamingAppDataSuffix = GetSuffix(CSIDL_APPDATA);
            temporaryInternetFilesSuffix = GetSuffix(CSIDL_INTERNET_CACHE);
            BuildTempSuffix();
        }

        private string GetSuffix(int folderId)
        {
            string folderPath = T.Self.GetSpecialFolderAsDefaultUser(folderId);
            // Case-insensitive prefix test; a folder outside the default profile yields no suffix
            // rather than a wrong one.
            if (!folderPath.StartsWith(defaultProfilePath, StringComparison.OrdinalIgnoreCase)) {
                logger.WarnFormat("Can't build suffix for folder {0}, folderPath {1} defaultProfilePath {2}", folderId, folderPath, defaultProfilePath);
                return null;
            }
            // Example: profile C:\Users\Default and local app data C:\Users\Default\AppData\Local
            // give the suffix \AppData\Local, leading separator included.
            return folderPath.Substring(defaultProfilePath.Length);
        }

        private void BuildTempSuffix()
        {
            // Reset first so that every early return leaves the suffix null and TryAddUserProfile
            // skips the TEMP list.
            tempSuffix = null;
            string tempValue;
            // The key is disposed right after the read; only Win32 errors raised by GetValue are
            // caught, inside GetTempValue.
            using (INativeKey key = T.Self.OpenNativeKey(Win32Defs.HKEY_USERS, SYSTEM_ENVIRONMENT_KEY, Win32Defs.RegSAM.Read)) {
                tempValue = GetTempValue(key);
            }
            if (tempValue == null)
                return;
            // Only a TEMP value rooted at %USERPROFILE% can be reused per profile; an absolute
            // path such as C:\Temp is ignored.
            if (!tempValue.StartsWith(USER_PROFILE_PREFIX, StringComparison.OrdinalIgnoreCase))
                return;
            // Example: %USERPROFILE%\AppData\Local\Temp gives AppData\Local\Temp, with no leading
            // separator, because the prefix constant includes it.
            tempSuffix = tempValue.Substring(USER_PROFILE_PREFIX.Length);
        }

        private string GetTempValue(INativeKey key)
        {
            try {
                // No environment expansion is applied here, unlike GetValueAsString, so the
                // literal %USERPROFILE% prefix is still present for BuildTempSuffix to match.
                NativeRegistryValue tempValue = key.GetValue(TEMP_VALUE_NAME);
                if (tempValue == null) {
                    logger.WarnFormat("GetTempValue didn't find TEMP value");
                    return null;
                }
                return NativeRegistryValue.AsString(tempValue);
            } catch (System.ComponentModel.Win32Exception e) {
                logger.WarnFormat("GetTempValue caught exception: {0}", e.Message);
                return null;
            }
        }

        // Provide access to all profile group directories

        #region IUserProfileLore Members
        public System.Collections.Generic.ICollection<string> GetAllUsers()
        {
            // Returns the backing list itself, not a copy, so a caller that changes it alters this
            // instance's data; the same holds for the other collection getters.
            return anyUserProfilePaths;
        }

        public System.Collections.Generic.ICollection<string> GetAllUsersLocalAppData()
        {
            return anyUserLocalAppDataProfilePaths;
        }

        public System.Collections.Generic.ICollection<string> GetAllUsersRoamingAppData()
        {
            return anyUserRoamingAppDataProfilePaths;
        }

        public System.Collections.Generic.ICollection<string> GetAllUsersTempInternetFiles()
        {
            return anyUserTempInternetFilesPaths;
        }

        public System.Collections.Generic.ICollection<string> GetAllUsersTemp()
        {
            return anyUserTempPaths;
        }

        public System.Collections.Generic.ICollection<string> GetLocalUsers()
        {
            return localUserProfilePaths;
        }

        public System.Collections.Generic.ICollection<string> GetDomainUsers()
        {
            return domainUserProfilePaths;
        }

        public System.Collections.Generic.ICollection<string> GetBuiltinUsers()
        {
            return builtinUserProfilePaths;
        }

        public System.Collections.Generic.ICollection<string> GetBuiltinUsersLocalAppData()
        {
            return builtinUserLocalAppData;
        }

        /// <summary>
        /// Get program data directory.
        /// </summary>
        /// <returns>The path.</returns>
        public string ProgramData()
        {
            return programData;
        }

        /// <summary>
        /// Get default user profile directory.
        /// </summary>
        /// <returns>The path.</returns>
        public string DefaultUserProfile()
        {
            return defaultUserProfile;
        }

        /// <summary>
        /// Get Local Service user profile directory.
        /// </summary>
        /// <returns>The path.</returns>
        public string LocalServiceProfile()
        {
            return localServiceProfile;
        }

        /// <summary>
        /// Get user profiles base directory.
        /// For example: C:\Users.
        /// </summary>
        /// <returns>The base path.</returns>
        public string ProfilesDirectory()
        {
            return profilesDirectory;
        }

        /// <summary>
        /// Get the public profile base path.
        /// On XP will return the all users profile directory (for example: C:\Documents and Settings\All Users)
        /// On WIN7 will return the public profile directory (for example: C:\Users\Public)
        /// </summary>
        /// <returns></returns>
        public string PublicProfileDirectory()
        {
            // Assigned only in GetGlobalProfilesWin7, so on the XP branch this returns null.
            return publicProfilePath;
        }

        #endregion


        // Collect profiles under HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList key.
        private void BuildProfilePaths()
        {
            // The common app data path is obtained independently of the ProfileList key.
            programData = T.Self.GetSpecialFolderAsDefaultUser(CSIDL_COMMON_APPDATA);
            using (INativeKey key = OpenProfileList())
            {
                // Global profiles are read before the per-user ones, so the global all-users or
                // public entry is first in builtinUserProfilePaths.
                GetGlobalProfiles(key);
                AddUserProfiles(key);                    
            }
        }

        private INativeKey OpenProfileList()
        {
            return Ralsalia.Desktop.T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, PROFILE_LIST_KEY, Win32Defs.RegSAM.Read);
        }

        private void GetGlobalProfiles(INativeKey profileListKey)
        {
            if (IsXp())
            {
                GetGlobalProfilesWinXP(profileListKey);
            }
            else
            {
                GetGlobalProfilesWin7(profileListKey);
            }

        }

        private bool IsXp()
        {
            // Major version 5 selects the XP value layout; any other major, such as 6 or 10, takes
            // the Win7 branch.
            return T.Self.GetOsVersion().Version.Major == 5;
        }

        private void GetGlobalProfilesWinXP(INativeKey profileListKey)
        {
            profilesDirectory = GetValueAsString(profileListKey, PROFILES_DIRECTORY_VALUE_NAME);
            // On this branch the default and all-users values are folder names joined onto
            // ProfilesDirectory.
            defaultUserProfile = PathUtils.FullPath(profilesDirectory, GetValueAsString(profileListKey, DEFAULT_USER_PROFILE_WINXP_VALUE_NAME));
            string allUsersProfile = PathUtils.FullPath(profilesDirectory, GetValueAsString(profileListKey, ALL_USERS_PROFILE_VALUE_NAME));
            builtinUserProfilePaths.Add(allUsersProfile);
            if (localAppDataSuffix != null) 
            {
                builtinUserLocalAppData.Add(PathUtils.FullPath(allUsersProfile, localAppDataSuffix));
            }
        }

        private void GetGlobalProfilesWin7(INativeKey profileListKey)
        {
            profilesDirectory = GetValueAsString(profileListKey, PROFILES_DIRECTORY_VALUE_NAME);
            // On this branch the values are used as full paths once expanded.
            defaultUserProfile = GetValueAsString(profileListKey, DEFAULT_USER_PROFILE_WIN7_VALUE_NAME);
            publicProfilePath = GetValueAsString(profileListKey, PUBLIC_PROFILE_VALUE_NAME);
            builtinUserProfilePaths.Add(publicProfilePath);
            if (localAppDataSuffix != null) 
            {
                builtinUserLocalAppData.Add(PathUtils.FullPath(publicProfilePath, localAppDataSuffix));
            }
        }

        private void AddUserProfiles(INativeKey profileListKey)
        {
            // Walks the subkeys by index; each is opened read-only and disposed before the next,
            // and a failure while reading its values is absorbed by TryAddUserProfile.
            for (int i = 0; i < profileListKey.NumSubKeys; ++i)
            {
                string subKeyName = profileListKey.GetSubKeyName(i);
                string subKey = PathUtils.FullPath(PROFILE_LIST_KEY, subKeyName);
                using (INativeKey userProfileKey = Ralsalia.Desktop.T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, subKey, Win32Defs.RegSAM.Read))
                    TryAddUserProfile(userProfileKey, subKeyName);
            }
        }

        private void TryAddUserProfile(INativeKey key, string profileName)
        {
            try
            {
                // The path is read and expanded first; if this read throws, nothing is added for
                // the profile.
                string userProfilePath = GetValueAsString(key, PROFILE_IMAGE_PATH_VALUE_NAME);
                anyUserProfilePaths.Add(userProfilePath);
                if (localAppDataSuffix != null)
                {
                    anyUserLocalAppDataProfilePaths.Add(PathUtils.FullPath(userProfilePath, localAppDataSuffix));
                }
                if (roamingAppDataSuffix != null)
                {
                    anyUserRoamingAppDataProfilePaths.Add(PathUtils.FullPath(userProfilePath, roamingAppDataSuffix));
                }
                if (temporaryInternetFilesSuffix != null)
                {
                    anyUserTempInternetFilesPaths.Add(PathUtils.FullPath(userProfilePath, temporaryInternetFilesSuffix));
                }
                if (tempSuffix != null)
                {
                    anyUserTempPaths.Add(PathUtils.FullPath(userProfilePath, tempSuffix));
                }
                // In NoUserClassification mode the profile still lands in the any-user lists but
                // in none of the local, domain or builtin ones.
                if (loreType == UserProfileLoreType.Full)
                {
                    ClassifyUser(profileName, userProfilePath); 
                }
            }
            catch (Exception e)
            {
                // Any exception is logged as a warning with its full text at trace level and
                // written to the event log; the loop then continues with the next subkey.
                string message = string.Format("Failed to read user profile directory User:{0} (Error: {1})", profileName, e.Message);
                logger.Warn(message);
                logger.Trace(e.ToString());
                T.Self.GetEventLogger().Log(System.Diagnostics.EventLogEntryType.Warning,
                                            EventCodes.MajorCode.FAILED_READ_USER_PROFILE_DIR, 
                                            (EventCodes.MinorCode)999, message);
            }
        }
        
        private void ClassifyUser(string profileName, string userProfilePath)
        {
            // The order of tests matters: local SIDs are taken first, then anything longer than
            // ten characters counts as domain, and the rest as builtin.
            if (IsLocalUser(profileName))
            {
                logger.DebugFormat("Identified local user profile path {0}", userProfilePath);
                localUserProfilePaths.Add(userProfilePath);
            }
            else
            {
                if (!IsWellKnownSID(profileName))
                {
                    logger.DebugFormat("Identified domain user profile path {0}", userProfilePath);
                    domainUserProfilePaths.Add(userProfilePath);
                    domainUserProfileMap.Add(new UserProfile() {Sid = profileName, ProfileLocation = userProfilePath});
                }
                else
                {
                    // Builtin profiles get both the profile path and, when the suffix exists, its
                    // local app data path, like the global profile.
                    builtinUserProfilePaths.Add(userProfilePath);
                    if (localAppDataSuffix != null) {
                        builtinUserLocalAppData.Add(PathUtils.FullPath(userProfilePath, localAppDataSuffix));
                    }

                    if (IsLocalServiceSID(profileName))
                    {
                        logger.DebugFormat("Identified local service profile path {0}", userProfilePath);
                        // If more than one subkey matches, the last one read wins.
                        localServiceProfile = userProfilePath;
                    }
                    else
                    {
                        logger.DebugFormat("Identified user profile path {0}", userProfilePath);
                    }
                }
            }
        }

        private bool IsLocalServiceSID(string sid)
        {
            // Case-insensitive, so both S-1-5-19 and s-1-5-19 match.
            return String.Compare(sid, "s-1-5-19", StringComparison.OrdinalIgnoreCase) == 0;
        }

        private bool IsWellKnownSID(string sid)
        {
            // Length alone decides: S-1-5-18 (8 characters) counts as well-known, while a SID
            // carrying domain or machine sub-authorities is far longer and does not.
            return sid.Length <= 10;
        }
        
        private bool IsLocalUser(string userSid)
        {
            return T.Self.IsLocalSid(userSid);
        }
        
        private static string GetValueAsString(INativeKey key, string valueName)
        {
            // Reads the named value as a string and expands environment variables in it, so
            // %SystemDrive%\Users becomes, for example, C:\Users.
            string value = NativeRegistryValue.AsString(key.GetValue(valueName));
            return T.Self.ExpandEnvironmentVariables(value);
        }

        public UserProfile[] CreateDomainUserProfileMap()
        {
            // Returns a new array on each call; it is empty unless the type was Full and at least
            // one non-local SID longer than ten characters was read.
            return domainUserProfileMap.ToArray();
        }

    }
}
