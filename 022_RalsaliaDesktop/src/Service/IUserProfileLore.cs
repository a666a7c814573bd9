/*
 * Read-only queries about user profiles, covering user lists split by kind, collections of
 * per-user folders, a domain user profile map and single well-known directories.
 */
using System.Collections.Generic;
using System.ServiceProcess;
using System.ServiceModel;
using Microsoft.Win32;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Agent;
using Ralsalia.Desktop.Common;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.DesktopUtils;

namespace Ralsalia.Desktop.Service
{
    public interface IUserProfileLore
    {
        ICollection<string> GetAllUsers();
        ICollection<string> GetAllUsersLocalAppData();
        ICollection<string> GetAllUsersRoamingAppData();
        ICollection<string> GetAllUsersTempInternetFiles();
        ICollection<string> GetAllUsersTemp();
        ICollection<string> GetLocalUsers();
        ICollection<string> GetDomainUsers();
        ICollection<string> GetBuiltinUsers();
        ICollection<string> GetBuiltinUsersLocalAppData();
        /// <summary>
        /// Returns UserProfile objects as an array, unlike the string collections above.
        /// </summary>
        UserProfile[] CreateDomainUserProfileMap();

        /// <summary>
        /// Each of the five calls below returns a single path string rather than a collection.
        /// </summary>
        string ProgramData();
        string DefaultUserProfile();
        string LocalServiceProfile();
        string ProfilesDirectory();
        string PublicProfileDirectory();
    }
}
