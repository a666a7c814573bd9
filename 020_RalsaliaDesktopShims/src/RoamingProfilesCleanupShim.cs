/*
 * DeleteRoamingCache is read from fixed keys under HKLM\software, the policy key first and then
 * Winlogon, while deletions act on ProfileList inside the merged future hive. OnPreCommit runs
 * Initialize before Go, and Go needs the ProfileList path that Initialize sets. A profile counts
 * as roaming when its subkey has a CentralProfile value. Each profile is handled in its own try
 * block, so one failure does not stop the rest.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// In a Restore commit, this deletes the ProfileList entries of roaming profiles from the future
    /// software hive. It runs only when DeleteRoamingCache is nonzero in the policy key or in
    /// Winlogon.
    /// </summary>
    public class RoamingProfilesCleanupShim : IOnPreCommit
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof (RoamingProfilesCleanupShim));
        private readonly string winlogonKeyName = PathUtils.FullPath("software", @"Microsoft\Windows NT\CurrentVersion\Winlogon");
        
        private readonly string gpoSystemKey = PathUtils.FullPath("software", @"Policies\Microsoft\Windows\System");
        private readonly string deleteRoamingCacheValueName = "DeleteRoamingCache";
        /// <summary>
        /// Set only by Initialize and null until then.
        /// </summary>
        private string futureProfileListKey;
        
        // Called in preCommit
        public void OnPreCommit(CommitParameters commitParameters)
        {
            if (commitParameters.Operation != CommitOperation.Restore)
            {
                return;
            }
            Initialize(commitParameters);
            Go();
        }

        public void Initialize(CommitParameters commitParameteres)
        {
            futureProfileListKey = PathUtils.FullPath(commitParameteres.LoadedMergedSoftwareHive, @"Microsoft\Windows NT\CurrentVersion\ProfileList");
        }

        public void Go()
        {
            if (!ConfiguredToDeleteProfiles())
            {
                return;
            }

            // Read and write access is needed because subkeys are deleted through this handle. An
            // exception from the open is not caught here and reaches the caller of Go.
            using (var profileList = OpenFutureProfileListKeyReadWrite())
            {
                foreach (var profilePath in profileList.GetSubKeyNames())
                {
                    SafeNukeRoamingProfileIfNeeded(profileList, profilePath);
                }
            }
        }

        private bool ConfiguredToDeleteProfiles()
        {
            // Short-circuits, so Winlogon is read only when the policy value is absent, zero or
            // unreadable. Example: policy 0 and Winlogon 1 gives true.
            return CheckGpoSystemKey() || CheckWinLogonKey();
        }

        private bool CheckGpoSystemKey()
        {
            return CheckDeleteRoamingCacheValue(gpoSystemKey);
        }

        private bool CheckWinLogonKey()
        {
            return CheckDeleteRoamingCacheValue(winlogonKeyName);
        }

        /// <summary>
        /// Any exception while reading counts as not configured, so cleanup is skipped rather than
        /// failing the commit.
        /// </summary>
        private bool CheckDeleteRoamingCacheValue(string keyName)
        {
            try
            {
                return UnsafeCheckDeleteRoamingCacheValue(keyName);
            }
            catch (Exception)
            {
                logger.DebugFormat("OnPreCommit Failed to check {0} value in {1}", deleteRoamingCacheValueName, keyName);
                return false;
            }

        }

        private bool UnsafeCheckDeleteRoamingCacheValue(string keyName)
        {
            using (var key = OpenKeyForRead(keyName))
            {
                var value  = key.GetValue(deleteRoamingCacheValueName);
                if (value == null)
                {
                    logger.DebugFormat("OnPreCommit {0} value not found in {1}", deleteRoamingCacheValueName, keyName);
                    return false;
                }

                // Any nonzero DWORD enables cleanup; 1 and 2 both return true.
                var dwordValue = NativeRegistryValue.AsDword(value);
                logger.DebugFormat("OnPreCommit {0} at {1} is {2}", deleteRoamingCacheValueName, keyName, dwordValue);

                return dwordValue != 0;
            }
        }
        
        private INativeKey OpenKeyForRead(string keyName)
        {
            return T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, keyName, Win32Defs.RegSAM.Read);
        }
        
        private void SafeNukeRoamingProfileIfNeeded(INativeKey futureProfileList, string profileSid)
        {
            try
            {
                if (IsRoamingProfile(futureProfileList, profileSid))
                {
                    NukeProfile(futureProfileList, profileSid);
                }
            }
            catch (Exception ex)
            {
                logger.WarnFormat("Failed to process user profile {0} : {1}", profileSid, ex.Message);
            }
        }

        private bool IsRoamingProfile(INativeKey futureProfileList, string profileSid)
        {
            // Opened read-only; the deletion goes through the parent ProfileList handle instead.
            using (var profile = futureProfileList.OpenSubKey(profileSid, Win32Defs.RegSAM.Read))
            {
                return CentralProfileValueExists(profile);
            }
        }

        private bool CentralProfileValueExists(INativeKey profile)
        {
            // Only the value's presence is tested, not its contents.
            var value = profile.GetValue("CentralProfile");
            return value != null;
        }
        
        private void NukeProfile(INativeKey profileList, string profileSid)
        {
            logger.DebugFormat("Nuking profile {0}", profileSid);
            // Removes the whole subkey for this SID from the future ProfileList through the
            // read-write parent handle.
            T.Self.NukeRegistryKey(profileList, profileSid);
        }

        private INativeKey OpenFutureProfileListKeyReadWrite()
        {
            return T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, futureProfileListKey, Win32Defs.RegSAM.Read | Win32Defs.RegSAM.Write);
        }
    }
}
