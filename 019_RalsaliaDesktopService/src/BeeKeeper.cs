/*
 * Works out where the registry hive files live and how they map to registry keys, for the future
 * system image, the local Windows install and the CVD. Each hive directory is a "config" folder:
 * under the future system's directory, under the local Windows directory's System32, or under the
 * CVD's expanded system directory. The base image hive names are joined onto one of these folders,
 * and user hives are built from profile paths supplied by a user profile lore. It also maps a hive
 * file to the root and key name it loads under, and resolves the default control set of a loaded
 * SYSTEM hive.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using Ralsalia.Common;

using Ralsalia.Desktop.Common;

using WUApiLib;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
    public class BeeKeeper :IBeeKeeper
    {
        public string[] GetComputerHivePaths()
        {
            var systemDirectory = HiveDirectory();
            // One slot more than the computer hive names, so the last entry can hold SCHEMA.DAT,
            // which lives outside the config folder.
            var result = new string[Win32Consts.ComputerHiveNames.Length + 1];
            for (var i = 0; i < Win32Consts.ComputerHiveNames.Length; i++)
            {
                result[i] = PathUtils.FullPath(systemDirectory, Win32Consts.ComputerHiveNames[i]);
            }
            // Built from the future system directory itself rather than from HiveDirectory(), so
            // it resolves to SystemDirectory\SMI\Store\Machine\SCHEMA.DAT.
            result[result.Length - 1] = PathUtils.FullPath(T.Self.GetFutureSystem().SystemDirectory, "SMI\\Store\\Machine\\SCHEMA.DAT");
            return result;
        }

        public string[] GetBaseImageHivePaths()
        {
            return GetHivePathsByHiveDirectory(HiveDirectory());
        }

        public string[] GetLocalBaseImageHivePaths()
        {
            return GetHivePathsByHiveDirectory(LocalHiveDirectory());
        }

        public string[] GetCvdHivePaths()
        {
            return GetHivePathsByHiveDirectory(CvdHiveDirectory());
        }

        /// <summary>
        /// Shared by the three base image lookups; only the directory differs, and each hive name
        /// is lower-cased before it is joined on.
        /// </summary>
        private string[] GetHivePathsByHiveDirectory(string hiveDirectory)
        {
            var result = new string[Constants.BaseImageHiveNames.Length];
            for (var i = 0; i < Constants.BaseImageHiveNames.Length; i++)
            {
                result[i] = PathUtils.FullPath(hiveDirectory, Constants.BaseImageHiveNames[i].ToLowerInvariant());
            }

            return result;
        }

        public string[] GetLocalAndDomainNtuserHivePaths()
        {
            // NoUserClassification is used here, while GetUserHivePaths asks for the Full lore to
            // enumerate every user.
            var profileLore = T.Self.CreateUserProfileLore(UserProfileLoreType.NoUserClassification);
            var result = new List<string>();

            // Local users come first and domain users follow, with one ntuser.dat path per
            // profile.
            foreach (var userProfilePath in GetLocalAndDomainUsers(profileLore))
            {
                result.Add(PathUtils.FullPath(userProfilePath, "ntuser.dat"));
            }

            return result.ToArray();
        }

        private static IEnumerable<string> GetLocalAndDomainUsers(IUserProfileLore profileLore)
        {
            return profileLore.GetLocalUsers().Concat(profileLore.GetDomainUsers());
        }

        public string[] GetBuiltinUserProfileHivePaths()
        {
            var profileLore = T.Self.CreateUserProfileLore(UserProfileLoreType.NoUserClassification);
            var result = new List<string>();

            // All ntuser.dat paths come before all UsrClass.dat paths; the two lists come from
            // separate lore calls and are not paired by user.
            result.AddRange(GetBuiltinNtuserDatHives(profileLore));
            result.AddRange(GetBuiltinUserClassesHives(profileLore));

            return result.ToArray();
        }

        private IEnumerable<string> GetBuiltinUserClassesHives(IUserProfileLore profileLore)
        {
            var userLocalAppDataPaths = profileLore.GetBuiltinUsersLocalAppData();
            return userLocalAppDataPaths.Select((localAppDataPath =>
                PathUtils.FullPath(
                    localAppDataPath,
                    "Microsoft\\Windows\\UsrClass.dat"
                ))
            );
        }

        private IEnumerable<string> GetBuiltinNtuserDatHives(IUserProfileLore profileLore)
        {
            var builtinUsers = profileLore.GetBuiltinUsers();
            return builtinUsers.Select((profilePath =>
                PathUtils.FullPath(
                    profilePath,
                    "ntuser.dat"
                ))
            );
        }

        public string[] GetUserHivePaths()
        {
            var profileLore = T.Self.CreateUserProfileLore(UserProfileLoreType.Full);
            var result = new List<string>();

            foreach (var userProfilePath in profileLore.GetAllUsers())
            {
                result.Add(PathUtils.FullPath(userProfilePath, "ntuser.dat"));
            }
            
            // UsrClass.dat sits under each user's local app data, not under the profile root, so
            // it is built from a separate list.
            foreach (var userLocalAppDataPath in profileLore.GetAllUsersLocalAppData())
            {
                result.Add(PathUtils.FullPath(userLocalAppDataPath, "Microsoft\\Windows\\UsrClass.dat"));
            }

            return result.ToArray();
        }

        /// <summary>
        /// Only the file name matters: "default" maps to HKEY_USERS\.default, and any other name
        /// maps to HKEY_LOCAL_MACHINE under its lower-cased name, so ...\config\SOFTWARE gives HKLM
        /// "software".
        /// </summary>
        public HiveKey GetHiveKey(string hivePath)
        {
            HiveKey hiveKey = default(HiveKey);
            var hiveName = PathUtils.FileName(hivePath);

            if(IsDefaultHive(hiveName))
            {
                hiveKey.root = Win32Defs.HKEY_USERS;
                hiveKey.keyName = ".default";                
            }
            else
            {
                hiveKey.root = Win32Defs.HKEY_LOCAL_MACHINE;
                hiveKey.keyName = hiveName.ToLowerInvariant();
            }

            return hiveKey;
        }

        public string GetDefaultControlSet(string loadedKeyPath)
        {
            // The "000" format pads to three digits, so a Default value of 1 gives
            // "system\ControlSet001"; values of 1000 or more keep all their digits.
            var defaultControlSetIndex = DefaultControlSetIndex(loadedKeyPath).ToString("000");
            return string.Format(CultureInfo.InvariantCulture, "{0}\\ControlSet{1}", loadedKeyPath, defaultControlSetIndex);
        }

        /// <summary>
        /// Reads the DWORD "Default" under &lt;loadedSystemKey&gt;\Select in HKLM; the key handle
        /// is disposed once the value is read.
        /// </summary>
        private uint DefaultControlSetIndex(string loadedSystemKey)
        {
            using (INativeKey selectKey = OpenSubKey(PathUtils.FullPath(loadedSystemKey, @"\Select")))
            {
                return NativeRegistryValue.AsDword(selectKey.GetValue("Default"));
            }
        }

        private INativeKey OpenSubKey(String path)
        {
            return T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, path, Win32Defs.RegSAM.AllAccess);
        }

        private bool IsDefaultHive(String fileName)
        {
            // Exact, case-sensitive comparison: "DEFAULT" is not treated as the default hive.
            return fileName == "default";
        }

        public string GetDefaultHivePath()
        {
            return PathUtils.FullPath(HiveDirectory(), "default");
        }

        private String HiveDirectory()
        {
            return PathUtils.FullPath(
                    T.Self.GetFutureSystem().SystemDirectory,
                    "config"
                );
        }

        private String LocalHiveDirectory()
        {
            return PathUtils.FullPath(
                    T.Self.GetPathLore().GetPath(SpecialPath.WindowsDir),
                    "System32\\config"
                );
        }

        private String CvdHiveDirectory()
        {
            // Only the first expansion of the systemdir macro is used.
            var systemDirPath = T.Self.GetManifestCatalog().CvdMacroExpander.Expand(MacroExpander.ToMacroName("systemdir"))[0];
            
            return PathUtils.FullPath(
                systemDirPath,
                "config"
            );
        }
    }
}
