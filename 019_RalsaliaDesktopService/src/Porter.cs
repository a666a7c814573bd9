using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Carries state over from earlier versions of the service and repairs what they left. This
    /// source holds no earlier layout (no second-version hive cache, no older commit operation
    /// format), so nothing from an earlier version is found to port or evict.
    /// </summary>
    public static class Porter
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(Porter));
        private const string PoliciesLinkTarget = @"\REGISTRY\MACHINE\SOFTWARE\Policies";
        private const string SymbolicLinkValueName = "SymbolicLinkValue";
        private const uint REG_LINK = 6;

        public static void PortLocalHiveCacheIfNeeded(PvdInfo localCvdInfo)
        {
        }

        public static bool PortStagingAreaHiveCacheIfNeeded(string path, out string portedPath)
        {
            portedPath = path;
            return false;
        }

        public static void PortNextCommitOperationIfNeeded()
        {
        }

        public static void EvictV2HiveCache(IPivotDrafter pivotDrafter)
        {
        }

        public static bool IsInV2HiveCache(string path)
        {
            return false;
        }

        /// <summary>
        /// Scripts in the service's folder under the common application data run as the system,
        /// so only administrators and the system may change them; users may read them.
        /// </summary>
        public static void FixScriptDirectorySecurity(IPivotDrafter pivotDrafter)
        {
            string commonAppData = T.Self.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string scriptDir = PathUtils.FullPath(commonAppData, "Ralsalia\\Mirage Service");
            if (!Directory.Exists(scriptDir))
            {
                return;
            }
            var security = new DirectorySecurity();
            security.SetAccessRuleProtection(true, false);
            const InheritanceFlags inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                FileSystemRights.ReadAndExecute, inherit, PropagationFlags.None, AccessControlType.Allow));
            Directory.SetAccessControl(scriptDir, security);
        }

        /// <summary>
        /// On 64-bit Windows the 32-bit view's Policies key is a registry link to the native
        /// Policies key; a missing link is created again.
        /// </summary>
        public static void FixWow6432NodePoliciesLink()
        {
            if (!T.Self.IsX64Cpu())
            {
                return;
            }
            using (var wow = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, @"SOFTWARE\Wow6432Node", Win32Defs.RegSAM.AllAccess))
            {
                if (wow == null)
                {
                    return;
                }
                using (var policies = wow.OpenSubKey("Policies", Win32Defs.RegSAM.Read))
                {
                    if (policies != null)
                    {
                        if (!policies.IsSymbolicLink())
                        {
                            logger.Warn("SOFTWARE\\Wow6432Node\\Policies is a key, not a link; left as it is");
                        }
                        return;
                    }
                }
                logger.Info("Creating the SOFTWARE\\Wow6432Node\\Policies link");
                using (var link = wow.CreateRegistryLink("Policies"))
                {
                    byte[] target = System.Text.Encoding.Unicode.GetBytes(PoliciesLinkTarget);
                    link.SetValue(new NativeRegistryValue { name = SymbolicLinkValueName, type = REG_LINK, data = target, dataSize = target.Length });
                }
            }
        }
    }
}
