/*
 * Removes registry entries for user profiles whose profile directory no longer holds an NTUSER.DAT
 * file. Go runs three steps in a fixed order. First it scans the ProfileList subkeys and records
 * each SID to remove. Next it scans the ProfileGuid subkeys and picks those whose SidString names
 * a recorded SID. Last it deletes the chosen ProfileList entries and then the chosen ProfileGuid
 * entries. Each deletion failure is logged for its key, and SIDs whose ProfileList key could not
 * be removed are reported together in one warning event.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Microsoft.Win32;
using Ralsalia.Desktop.Service;
using System.Diagnostics;

namespace Ralsalia.Desktop.Shims
{
    public class LiveCleaner
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof(LiveCleaner));

        /// <summary>
        /// Fetched once when the instance is built and reused for every NTUSER.DAT check.
        /// </summary>
        private IWin32FileSystem win32FileSystem = T.Self.GetWin32FileSystem();

        /// <summary>
        /// Both paths are relative to HKEY_LOCAL_MACHINE, the root the Open methods pass with them;
        /// each ProfileList subkey name is taken as a SID.
        /// </summary>
        private string profileListKeyPath = PathUtils.FullPath("software", @"Microsoft\Windows NT\CurrentVersion\ProfileList");
        private string profileGuidKeyPath = PathUtils.FullPath("software", @"Microsoft\Windows NT\CurrentVersion\ProfileGuid");

        /// <summary>
        /// Case-insensitive, so a SidString read from a ProfileGuid subkey matches the ProfileList
        /// subkey name even if letter case differs; the set also drops duplicates.
        /// </summary>
        private HashSet<string> sidsToDelete = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private List<string> guidsToDelete = new List<string>();
        /// <summary>
        /// Filled only by SafeNukeProfileListKey; GUID deletion failures are logged but not
        /// collected here.
        /// </summary>
        private List<string> sidsFailedToDelete = new List<string>();

        public static void Clean()
        {
            // Each call builds a fresh instance, so the three lists start empty and nothing
            // carries over between runs.
            new LiveCleaner().Go();
        }

        public void Go()
        {
            CalculateSidsToDelete();
            // Must follow CalculateSidsToDelete, because ShouldCleanGuid looks up sidsToDelete;
            // run earlier, it would select no GUID.
            CalculateGuidsToDelete();

            DeleteProfiles();
        }

        private void CalculateSidsToDelete()
        {
            using (INativeKey profileList = OpenProfileList())
            {
                foreach (string sid in profileList.GetSubKeyNames())
                {
                    string profileDirectory = GetProfileDirectory(profileList, sid);
                    if (ShouldCleanProfile(profileDirectory, sid))
                    {
                        sidsToDelete.Add(sid);
                    }
                }
            }
        }

        private void CalculateGuidsToDelete()
        {
            using (INativeKey profileGuid = OpenProfileGuid())
            {
                // When OpenProfileGuid returns null, no GUIDs are queued and only ProfileList
                // entries are removed.
                if (profileGuid == null)
                {
                  return;
                }

                foreach (string guid in profileGuid.GetSubKeyNames())
                {
                    using (INativeKey guidInfo = profileGuid.OpenSubKey(guid, Win32Defs.RegSAM.Read))
                    {
                        if (ShouldCleanGuid(guidInfo))
                        {
                            guidsToDelete.Add(guid);
                        }
                    }
                }
            }
        }

        private void DeleteProfiles()
        {
            foreach (string sid in sidsToDelete)
            {
                SafeNukeProfileListKey(sid);
            }

            foreach (string guid in guidsToDelete)
            {
                SafeNukeProfileGuid(guid);
            }

            if (sidsFailedToDelete.Count > 0)
            {
                LogFailedToDeleteSidEvent();
            }
        }

        private void LogFailedToDeleteSidEvent()
        {
            string sids = string.Join(", ", sidsFailedToDelete.ToArray());
            // All failed SIDs go into a single warning event as one comma-separated string, so two
            // failures A and B give "A, B".
            T.Self.GetEventLogger().Log(EventLogEntryType.Warning,
                                        EventCodes.MajorCode.CLEANING_BAD_PROFILE_FAILED, EventCodes.MinorCode.NONE,
                                        sids);
        }

        private void SafeNukeProfileGuid(string guidToDelete)
        {
            try
            {
                logger.WarnFormat("Removing corrupted user guid: {0}", guidToDelete);
                T.Self.NukeRegistryKey(PathUtils.FullPath(profileGuidKeyPath, guidToDelete));
            }
            catch (Exception exception)
            {
                // The exception is swallowed so that one failing key does not stop the remaining
                // deletions.
                logger.ErrorFormat("Failed to delete: {0}\n{1}", guidToDelete, exception);
            }
        }

        private void SafeNukeProfileListKey(string sidToDelete)
        {
            try
            {
                logger.WarnFormat("Removing corrupted user profile: {0}", sidToDelete);
                T.Self.NukeRegistryKey(PathUtils.FullPath(profileListKeyPath, sidToDelete));
            }
            catch (Exception exception)
            {
                logger.ErrorFormat("Failed to delete: {0}\n{1}", sidToDelete, exception);
                sidsFailedToDelete.Add(sidToDelete);
            }
        }

        private string GetProfileDirectory(INativeKey profileList, string profile)
        {
            using (INativeKey profileInfo = profileList.OpenSubKey(profile, Win32Defs.RegSAM.Read))
            {
                return NativeRegistryValue.AsString(profileInfo.GetValue("ProfileImagePath"));
            }
        }

        private bool IsWellKnownSID(string sid)
        {
            // Well-known SIDs are short, like this one:
            // S-1-5-18
            return sid.Length <= 10;
        }

        private bool ShouldCleanProfile(string profileDirectory, string sid)
        {
            // A profile without a ProfileImagePath string is kept rather than removed.
            if (profileDirectory == null)
            {
                return false;
            }
            if (IsWellKnownSID(sid))
            {
                return false;
            }

            // The stored path may contain environment variables, so it is expanded before
            // NTUSER.DAT is looked for inside it; a missing file marks the profile for removal.
            string shortProfileDirectory = T.Self.ExpandEnvironmentVariables(profileDirectory);
            return !this.win32FileSystem.FileExists(PathUtils.FullPath(shortProfileDirectory, @"NTUSER.DAT"));
        }

        private bool ShouldCleanGuid(INativeKey profileGuid)
        {
            // True when this entry's SidString value is one of the SIDs already queued for
            // removal.
            return sidsToDelete.Contains(NativeRegistryValue.AsString(profileGuid.GetValue("SidString")));
        }

        private INativeKey OpenProfileList()
        {
            return T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, profileListKeyPath, Win32Defs.RegSAM.Read);
        }

        private INativeKey OpenProfileGuid()
        {
            return T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, profileGuidKeyPath, Win32Defs.RegSAM.Read);
        }
    }
}
