using System;
using System.Collections.Generic;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Common;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Builds the path macros of this machine (system folders, user profiles, shell paths, volumes)
    /// and expands paths through the macro expander logic.
    /// </summary>
    public class MacroExpander : IMacroExpander
    {
        /// <summary>
        /// Macro for the system volume - e.g. "C:"
        /// </summary>
        public const string MACRO_SYSTEM_VOLUME = "systemvolume";

        /// <summary>
        /// Macro representing any and or all volumes on the system e.g "A:", "B:", "C:", "D:", "E:" etc.
        /// </summary>
        public const string MACRO_ANY_VOLUME = "anyvolume";

        /// <summary>
        /// Macro for the system temporary path, e.g. "C:\windows\temp"
        /// </summary>
        public const string MACRO_SYSTEM_TEMP = "systemtemp";

        /// <summary>
        /// Macro for the system windows directory, e.g. "C:\windows"
        /// </summary>
        public const string MACRO_WINDOWS_DIRECTORY = "windows";

        /// <summary>
        /// Macro for the system system directories, e.g. "C:\windows\system32" and "C:\windows\syswow64"
        /// </summary>
        public const string MACRO_SYSTEM_DIRECTORY  = "systemdir";

        /// <summary>
        /// Macro for any signed in (local or domain) user profile path.
        /// </summary>
        public const string MACRO_ANY_USER_PROFILE  = "anyuserprofile";

        /// <summary>
        /// Macro for the local (non-roaming) application data of any user.
        /// </summary>
        public const string MACRO_ANY_USER_LOCAL_APP_DATA = "anyuserlocalappdata";

        /// <summary>
        /// Macro for the temporary files directory of any user.
        /// </summary>
        public const string MACRO_ANY_USER_TEMP = "anyusertemp";

        /// <summary>
        /// Macro for "roamed" profile info peculiar to any user.
        /// </summary>
        public const string MACRO_ANY_USER_ROAMING_APP_DATA = "anyuserroamingappdata";

        /// <summary>
        /// Macro for temporary internet files of any User.
        /// </summary>
        public const string MACRO_ANY_USER_TEMP_INTERNET_FILES = "anyusertempinternetfiles";

        /// <summary>
        /// Macro for profile data from any local, non-domain user.
        /// </summary>
        public const string MACRO_LOCAL_USER_PROFILE = "localuserprofile";

        /// <summary>
        /// Macro for any domain user profile.
        /// </summary>
        public const string MACRO_DOMAIN_USER_PROFILE = "domainuserprofile";

        /// <summary>
        /// A builtin user profile.
        /// </summary>
        public const string MACRO_BUILTIN_USER_PROFILE = "builtinuserprofile";

        /// <summary>
        /// Macro for the program data directory.
        /// </summary>
        public const string MACRO_PROGRAM_DATA = "programdata";

        /// <summary>
        /// Macro for the default user profile user created by Microsoft.
        /// </summary>
        public const string MACRO_DEFAULT_USER_PROFILE = "defaultuserprofile";

        /// <summary>
        /// Macro for the public, shared user data.
        /// </summary>
        public const string MACRO_PUBLIC_USER_PROFILE = "publicuserprofile";

        /// <summary>
        /// Macro for the local service account profile.
        /// </summary>
        public const string MACRO_LOCAL_SERVICE_PROFILE = "localserviceprofile";

        /// <summary>
        /// Macro for "Documents and Settings", legacy directory replaced with User Profiles in Vista and later
        /// </summary>
        public const string MACRO_DOCUMENTS_AND_SETTINGS = "documentsandsettings";

        /// <summary>
        /// Macro for standard Microsoft Program File Installations.
        /// </summary>
        public const string MACRO_PROGRAM_FILES = "programfiles";

        /// <summary>
        /// Macro for Special Shell paths associated with local users -- such as the desktop, favorites, etc.
        /// </summary>
        public const string MACRO_ANY_SHELL_PATHS = "anyshellpaths";

        /// <summary>
        /// Macro for desktop shell paths.
        /// </summary>
        public const string MACRO_DESKTOP_SHELL_PATHS = "desktop";

        /// <summary>
        /// The macro for favorites shell paths.
        /// </summary>
        public const string MACRO_FAVORITES_SHELL_PATHS = "favorites";

        /// <summary>
        /// The macro for Videos shell paths.
        /// </summary>
        public const string MACRO_VIDEOS_SHELL_PATHS = "videos";

        /// <summary>
        /// The macro for Pictures shell paths.
        /// </summary>
        public const string MACRO_PICTURES_SHELL_PATHS = "pictures";

        /// <summary>
        /// The macro for Documents shell paths.
        /// </summary>
        public const string MACRO_DOCUMENTS_SHELL_PATHS = "documents";

        /// <summary>
        /// The macro for Music shell paths.
        /// </summary>
        public const string MACRO_MUSIC_SHELL_PATHS = "music";

        /// <summary>
        /// The macro for SkyDrive shell paths.
        /// </summary>
        public const string MACRO_SKYDRIVE_PATHS = "skydrive";

        /// <summary>
        /// The macro for wallpaper paths.
        /// </summary>
        public const string MACRO_WALLPAPER_PATHS = "wallpapers";

        /// <summary>
        /// Index of the "Program Files" expansion.
        /// </summary>
        public const int ProgramFilesExpansionIndex = 0;

        /// <summary>
        /// Index of the "Program Files (x86)" expansion.
        /// </summary>
        public const int ProgramFilesX86ExpansionIndex = 1;

        /// <summary>
        /// Source of the user profile locations.
        /// </summary>
        private IUserProfileLore profileLore;

        /// <summary>
        /// Shell paths and wallpaper directories of every user.
        /// </summary>
        private IUserDrawer userDrawer;

        /// <summary>
        /// The logic that does the actual expansion over the built macros.
        /// </summary>
        public IMacroExpander macroExpanderLogic;

        /// <summary>
        /// List of the built macros with their expansions on this machine.
        /// </summary>
        private List<MacroExpansion> macros = new List<MacroExpansion>();

        /// <summary>
        /// Order matters here. BuildUserProfileMacros sets profileLore, which BuildSimpleMacros
        /// reads, so the profile macros must be built before the simple macros.
        /// </summary>
        public MacroExpander()
        {
            BuildUserProfileMacros();
            BuildProgramFiles();
            BuildSimpleMacros();
            BuildSystemDirectories();
            BuildAnyVolumeMacro();
            
            // The logic is created only after every Build step has filled the macro list. Any
            // macro added after this line is not part of the logic built here.
            macroExpanderLogic = T.Self.CreateMacroExpanderLogic(macros);

            LogLastMacroExpander();
        }

        /// <summary>
        /// Logs the macros to a fixed file name.
        /// </summary>
        private void LogLastMacroExpander()
        {
            T.Self.LogObjectFixedName<List<MacroExpansion>>("ContainerCharacteristics", macroExpanderLogic.MacroDictionary, "CVDObject-Macros.xml");
        }

        /// <summary>
        /// The input is lower-cased so that it matches the macro names, which ToMacroName always
        /// lower-cases. The values returned come from the built macros, and this method does not
        /// lower-case them.
        /// </summary>
        public string[] Expand(string s)
        {
            return macroExpanderLogic.Expand(s.ToLowerInvariant());
        }

        /// <summary>
        /// This returns the live list, not a copy, so callers can change the macros this instance
        /// holds.
        /// </summary>
        public List<MacroExpansion> MacroDictionary
        {
            get { return this.macros; }
        }

        /// <summary>
        /// Any and all user profile macros are built and saved for subsequent use.
        /// </summary>
        private void BuildUserProfileMacros()
        {
            BuildUserProfileLore();
            // userDrawer must be set before the shell path and wallpaper macros below, which read
            // from it.
            userDrawer = T.Self.GetContainer().CharacteristicsFetcher.UserDrawer;
            AddMacro(MACRO_ANY_USER_PROFILE, profileLore.GetAllUsers());
            AddMacro(MACRO_DOMAIN_USER_PROFILE, profileLore.GetDomainUsers());
            AddMacro(MACRO_BUILTIN_USER_PROFILE, profileLore.GetBuiltinUsers());
            AddMacro(MACRO_LOCAL_USER_PROFILE, profileLore.GetLocalUsers());
            AddMacro(MACRO_ANY_USER_LOCAL_APP_DATA, profileLore.GetAllUsersLocalAppData());
            AddMacro(MACRO_ANY_USER_TEMP_INTERNET_FILES, profileLore.GetAllUsersTempInternetFiles());
            AddMacro(MACRO_ANY_USER_ROAMING_APP_DATA, profileLore.GetAllUsersRoamingAppData());
            AddMacro(MACRO_ANY_USER_TEMP, profileLore.GetAllUsersTemp());
            AddMacro(MACRO_ANY_SHELL_PATHS, userDrawer.GetAllShellPaths());

            AddMacro(MACRO_DESKTOP_SHELL_PATHS, userDrawer.GetShellPaths(UserProfile.ShellFolderType.Desktop));
            AddMacro(MACRO_FAVORITES_SHELL_PATHS, userDrawer.GetShellPaths(UserProfile.ShellFolderType.Favorites));
            AddMacro(MACRO_VIDEOS_SHELL_PATHS, userDrawer.GetShellPaths(UserProfile.ShellFolderType.Videos));
            AddMacro(MACRO_PICTURES_SHELL_PATHS, userDrawer.GetShellPaths(UserProfile.ShellFolderType.Pictures));
            AddMacro(MACRO_MUSIC_SHELL_PATHS, userDrawer.GetShellPaths(UserProfile.ShellFolderType.Music));
            AddMacro(MACRO_DOCUMENTS_SHELL_PATHS, userDrawer.GetShellPaths(UserProfile.ShellFolderType.Documents));
            AddMacro(MACRO_SKYDRIVE_PATHS, userDrawer.GetShellPaths(UserProfile.ShellFolderType.SkyDrive));
            AddMacro(MACRO_WALLPAPER_PATHS, userDrawer.GetWallpaperPaths());
        }

        /// <summary>
        /// Builds the macro for any and all volumes, from the logical drives of the system
        /// without their trailing backslash.
        /// </summary>
        private void BuildAnyVolumeMacro()
        {
            // Logical drives come back with a trailing backslash, so "C:\" becomes "C:" to match
            // the form of the system volume macro.
            string[] logicalDrives = T.Self.GetLogicalDrives();
            for (int i = 0; i < logicalDrives.Length; ++i)
                logicalDrives[i] = logicalDrives[i].TrimEnd('\\');
            AddMacro(MACRO_ANY_VOLUME, logicalDrives);
        }

        /// <summary>
        /// Creates the user profile lore, failing the service if it cannot be created.
        /// </summary>
        private void BuildUserProfileLore()
        {
            try
            {
                // Only UtilityWrapperException is turned into a service exception here. Any other
                // exception passes through and out of the constructor.
                profileLore = T.Self.CreateUserProfileLore(UserProfileLoreType.Full);
            }
            catch (Ralsalia.Desktop.Common.UtilityWrapper.UtilityWrapperException)
            {
                throw new DesktopServiceException(
                    EventCodes.MajorCode.FAILED_TO_EXPAND_POLICY,
                    EventCodes.MinorCode.MACRO_EXPANDER_FAILED_TO_QUERY_USERS);
            }
        }

        /// <summary>
        /// Builds a macro for "Program Files" and "Program Files (x86)", whichever exist on the given system.
        /// </summary>
        private void BuildProgramFiles()
        {
            // Program Files is added before Program Files (x86), so the order matches
            // ProgramFilesExpansionIndex and ProgramFilesX86ExpansionIndex when both folders are
            // found. Null folders are left out.
            List<string> programFilesList = new List<string>();
            SafeAdd(programFilesList, T.Self.GetSpecialFolderAsDefaultUser((int)Environment.SpecialFolder.ProgramFiles));
            SafeAdd(programFilesList, T.Self.GetSpecialFolderAsDefaultUser((int)Environment.SpecialFolder.ProgramFilesX86));
            AddMacro(MACRO_PROGRAM_FILES, programFilesList); 
        }

        /// <summary>
        /// Builds a macro for the 32 and 64 bit Windows System directories one finds in the windows directory.
        /// </summary>
        private void BuildSystemDirectories()
        {
            List<string> systemDirectories = new List<string>();
            // Built from the system path, e.g. "C:\Windows" gives "C:\Windows\system32" and
            // "C:\Windows\syswow64".
            string windowsDirectory = this.GetWindowsDirectory();
            SafeAdd(systemDirectories, PathUtils.FullPath(windowsDirectory, @"\system32"));
            SafeAdd(systemDirectories, PathUtils.FullPath(windowsDirectory, @"\syswow64"));
            AddMacro(MACRO_SYSTEM_DIRECTORY, systemDirectories);
        }

        /// <summary>
        /// Null entries are skipped, so a folder that is missing on this machine leaves no value
        /// behind.
        /// </summary>
        private void SafeAdd(List<string> list, string s)
        {
            if (s == null)
                return;
            list.Add(s);
        }

        /// <summary>
        /// Builds all simple, single valued macros -- such as the system volume or the system temp directory.
        /// </summary>
        private void BuildSimpleMacros()
        {
            AddMacro(MACRO_SYSTEM_VOLUME,               SystemFolders.GetSystemVolume());
            AddMacro(MACRO_SYSTEM_TEMP,                 GetSystemTempPath());
            AddMacro(MACRO_WINDOWS_DIRECTORY,           GetWindowsDirectory());
            AddMacro(MACRO_PROGRAM_DATA,                profileLore.ProgramData());
            AddMacro(MACRO_DEFAULT_USER_PROFILE,        profileLore.DefaultUserProfile());
            // A null public profile gives a macro with no values at all, not a single null value.
            AddMacroAndEmptify(MACRO_PUBLIC_USER_PROFILE,      profileLore.PublicProfileDirectory());
            AddMacro(MACRO_LOCAL_SERVICE_PROFILE,       profileLore.LocalServiceProfile());
            AddMacro(MACRO_DOCUMENTS_AND_SETTINGS,      profileLore.ProfilesDirectory());
        }

        /// <summary>
        /// For a null value this adds a macro with zero values. Any other value goes through as a
        /// single value.
        /// </summary>
        private void AddMacroAndEmptify(string name, string value)
        {
            if (value == null)
            {
                AddMacro(name, new string[0]);
                return;
            }
            AddMacro(name, value);
        }

        public static string ToMacroName(string name)
        {
            // For example, "SystemTemp" becomes "%systemtemp%".
            return string.Format("%{0}%", name.ToLowerInvariant());
        }

        /// <summary>
        /// The value is stored as given, so a null value becomes one null entry in Values.
        /// </summary>
        private void AddMacro(string name, string value)
        {
            MacroExpansion macro = new MacroExpansion
            {
                Name = ToMacroName(name),
                Values = new[] { value }
            };
            macros.Add(macro);
        }

        /// <summary>
        /// The values are copied into a new array, so later changes to the collection do not reach
        /// the macro. An empty collection gives an empty Values array.
        /// </summary>
        private void AddMacro(string name, ICollection<string> value)
        {
            MacroExpansion macro = new MacroExpansion
            {
                Name = ToMacroName(name),
                Values = new string[value.Count]
            };
            value.CopyTo(macro.Values, 0);
            macros.Add(macro);
        }

        private static string GetSystemPath()
        {
            return T.Self.GetFolderPath(Environment.SpecialFolder.System);
        }

        private string GetSystemTempPath()
        {
            string systemTemp = T.Self.GetSystemTempPath();
            // This drops the last character, such as the trailing backslash in "C:\Windows\Temp\".
            // An empty path would throw here.
            return systemTemp.Remove(systemTemp.Length - 1, 1);
        }

        /// <summary>
        /// This function gets the Windows Directory from the system directory.
        /// </summary>
        /// <returns>returns the folder path for the Windows Directory, e.g. "C:\Windows".
        /// </returns>
        private string GetWindowsDirectory()
        {
            var windowsDirectory = GetSystemPath();
            // This cuts off as many characters as "\system32" has (9), e.g. "C:\Windows\System32"
            // gives "C:\Windows". A shorter path would throw.
            return windowsDirectory.Remove(windowsDirectory.Length - @"\system32".Length);
        }
    }
}
