using System;
using System.Management;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;
using Ralsalia.Common;

namespace Ralsalia.Desktop.Shims
{
    // This class attempts to mitigate the VSS writer failure seen while doing a geometry change.
    // We decided the root cause is the "VMware Tools Update backup 20d00757" key is LKG per some
    // BKF since the BKF's were taken on virutal machines, but it is no longer needed as we have
    // seen during geometry change. We cannot allow unsharding this key, so we nuke it if we're
    // moving to a non virtual machine world. See bug #284871.
    public class VirtualToPhysicalShim : IOnPreCommit
    {
        /// <summary>
        /// Removes the VMware upgrade-at-shutdown Winlogon notify key from the merged software hive
        /// when the machine is not a VMware virtual machine.
        /// </summary>
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(VirtualToPhysicalShim));

        public void OnPreCommit(CommitParameters parameters)
        {
            HandleVMWareToolsKey(parameters);
        }

        private static void HandleVMWareToolsKey(CommitParameters parameters)
        {
            if (!IsVMWareVendor())
            {
                NukeVMWareUpdateKey(parameters);
            }
        }

        private static bool IsVMWareVendor()
        {
            try
            {
                ManagementScope Scope = T.Self.CreateManagementScope();
                var systemVendors = T.Self.GetWMIProperty(Scope, "Win32_ComputerSystemProduct", new[] { "Vendor" }, null);

                logger.DebugFormat("IsVMWareVendor (ComputerSystemProduct {0}:{1})", "Vendor", systemVendors[0].Value);

                string vendor = systemVendors[0].Value;
                // A substring match with no case sensitivity, so any vendor string that contains
                // "vmware" counts.
                return vendor.IndexOf("vmware", StringComparison.OrdinalIgnoreCase) >= 0;   
            }
            catch (Exception ex)
            {
                logger.WarnFormat("IsVMWareVendor failed, error: {0}, not deleting key", ex.Message);
                // On a WMI failure the machine is treated as VMware, so the key is kept and not
                // deleted.
                return true;
            }
        }

        private static void NukeVMWareUpdateKey(CommitParameters parameters)
        {
            string path = PathUtils.FullPath(parameters.LoadedMergedSoftwareHive, @"Microsoft\Windows NT\CurrentVersion\Winlogon\Notify\VMUpgradeAtShutdown");
            logger.DebugFormat("Nuking key: {0}", path);
            T.Self.NukeRegistryKey(path);
        }
    }
}
