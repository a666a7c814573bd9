/*
 * Store of UserProfile objects where profiles are added one at a time, read back as an array, and
 * queried for wallpaper paths and for shell folder paths, either all of them or one
 * ShellFolderType.
 */
using System.ServiceProcess;
using System.ServiceModel;
using System.Management;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;
using Ralsalia.Common.Manifest;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Agent;
using Ralsalia.Desktop.Common;
using Ralsalia.Common.DesktopUtils;

namespace Ralsalia.Desktop.Service
{
    public interface IUserDrawer
    {
        void AddUserProfile(UserProfile profile);
        UserProfile[] GetAllUserProfiles();
        string[] GetAllShellPaths();
        string[] GetShellPaths(UserProfile.ShellFolderType folder);
        string[] GetWallpaperPaths();
    }
}
