/*
 * Carries network adapter settings across an image commit and reapplies them on the next startup.
 * For Restore, DownloadImage and Migration only, OnPreCommit reads adapter configurations through
 * WMI and keeps IP-enabled, non-virtual adapters with only their IPv4 entries, dropping duplicate
 * MACs. It serializes the result to a pre-commit XML file and asks the pivot drafter to move that
 * file to the startup path after boot. OnStartup clears any pre-commit leftover, deserializes the
 * startup file if it exists, applies each adapter's settings matched by MAC address, and then
 * deletes the file and directory. Both entry points call InitializeFields first, because the paths
 * and nicConfigUtil are shared fields.
 */
using static System.String;
using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Shims
{
    public class PreserveNetworkConfigurationShim : IOnPreCommit, IOnStartup
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(PreserveNetworkConfigurationShim));

        private string adaptersFilePreCommitPath;
        private string adaptersFilePath;
        private string adaptersDirPreCommitPath;
        /// <summary>
        /// Filled by SafeGetNetworkProfiles on the pre-commit side and by deserialization on the
        /// startup side; it only hands data between collection, serialization and applying.
        /// </summary>
        private StoredNetworkConfiguration storedNetworkConfiguration;
        /// <summary>
        /// Kept from OnPreCommit so MoveAdapterConfigFromTempToStagingArea can reach its
        /// PivotDrafter.
        /// </summary>
        private CommitParameters parameters;
        WmiNicConfigUtils nicConfigUtil;
        /// <summary>
        /// Set only in OnPreCommit and read by IsVirtualAdapter, so virtual-adapter pruning depends
        /// on OnPreCommit having run first.
        /// </summary>
        OSVersion osVersion;

        public void OnPreCommit(CommitParameters commitParameters)
        {
            parameters = commitParameters;
            // Any other operation returns before fields are initialized or anything is written.
            if (!CommitOperation.Restore.Equals(parameters.Operation) &&
                !CommitOperation.DownloadImage.Equals(parameters.Operation) &&
                !CommitOperation.Migration.Equals(parameters.Operation)) {
              logger.DebugFormat("Operation is {0} doing nothing.", parameters.Operation);
              return;
            }

            logger.DebugFormat("Preserving network adapter configurations.");
            // The OS family is read from the "software" hive and used only to decide whether
            // adapters can be classed as virtual.
            osVersion = T.Self.GetOsFamilyVersion("software");
            InitializeFields();
            // A failed collection writes and schedules nothing. A successful collection with zero
            // adapters still writes an empty configuration.
            if (!SafeGetNetworkProfiles()) {
              return;
            }

            logger.DebugFormat("Stored network adapter configurations successfully.");

            SerializeAdapterConfigurations();

            // Runs after SerializeAdapterConfigurations whatever its outcome, because that method
            // logs and swallows its own exceptions.
            MoveAdapterConfigFromTempToStagingArea();
        }

        private void SerializeAdapterConfigurations()
        {
            try
            {
              // The directory is created first so the serializer can write into it; an error from
              // either step is logged and not rethrown.
              T.Self.GetWin32FileSystem().CreateDirectory(adaptersDirPreCommitPath);
              T.Self.XmlSerializeObject(storedNetworkConfiguration, adaptersFilePreCommitPath);
              logger.DebugFormat("Serialized network adapter configurations successfully.");
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("Failed serializing network adapter properties, error: {0}", ex);
            }
        }

        public bool SafeGetNetworkProfiles() 
        {
            try
            {
                logger.DebugFormat("Getting network configurations");
                // Configurations arrive in WMI enumeration order after pruning, and the grouping
                // keeps the first one for each MAC. Example: configs with MAC A, A, B become
                // [first A, B].
                var netProfiles = CollectPhysicalNicIp4Configs(nicConfigUtil.NetworkAdapterConfigurationCollection);
                // remove duplications
                IEnumerable<NetworkAdapterConfig> distinctNetworkConfigs =
                    netProfiles
                    .ToArray()
                    .GroupBy(x => x.MacAddress)
                    .Select(y => y.FirstOrDefault());

                // A fresh object replaces the field on each success; an exception during
                // collection returns false before the field is replaced.
                storedNetworkConfiguration = new StoredNetworkConfiguration();
                storedNetworkConfiguration.NetworkConfig = distinctNetworkConfigs.ToArray();
                return true;
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("Failed Getting network configurations, Error: {0}", ex);
                return false;
            }
        }

        public void OnStartup(Common.IStartupReport startupReport)
        {
            InitializeFields();
            // The pre-commit file is removed on every startup, whether or not a startup file
            // exists; only the file at the startup path is ever applied.
            SafeDeleteFile(adaptersFilePreCommitPath);
            if (!T.Self.GetWin32FileSystem().FileExists(adaptersFilePath))
            {
                logger.DebugFormat("Could not find stored network configurations, doing nothing.");
                return;
            }
            SafeOnStartup(startupReport);
            // Deletion follows even when applying fails, because SafeOnStartup catches everything,
            // so a stored file is tried once and then discarded.
            SafeDeleteFile(adaptersFilePath);
            SafeDeleteFile(adaptersDirPreCommitPath);
        }

        private void SafeOnStartup(Common.IStartupReport startupReport)
        {
            try
            {
                // A deserialization failure stops before any adapter is touched. A failure inside
                // SetNetworkProfiles stops at that adapter, and adapters already set stay changed.
                storedNetworkConfiguration = T.Self.XmlDeserializeObject<StoredNetworkConfiguration>(adaptersFilePath);
                logger.DebugFormat("DeSerialized network adapter configurations successfully.");
                SetNetworkProfiles();
                logger.DebugFormat("Set network adapter configurations successfully.");
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("Failed configuring network adapter, error: {0}", ex);
            }
        }

        /// <summary>
        /// Errors are logged and swallowed so cleanup never aborts startup.
        /// </summary>
        private static void SafeDeleteFile(string path)
        {
            try
            {
                T.Self.DeleteFile(path);
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("Failed to deleted file: {0}, exception: {1}", path, ex);
            }
        }

        private void InitializeFields()
        {
            try
            {
              // If construction throws, the error is logged and nicConfigUtil keeps its previous
              // value (null on a fresh instance). Path setup still runs, and later uses of
              // nicConfigUtil then fail inside their own try blocks.
              nicConfigUtil = new WmiNicConfigUtils();
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("Error increate  WmiNicConfigUtils, exception: {0}", ex);
            }
            InitializeFolderPaths();
        }

        private void InitializeFolderPaths()
        {
            // The three paths come from the path lore's special paths: the directory and file
            // written before commit, and the file placed for startup.
            adaptersDirPreCommitPath =  T.Self.GetPathLore().GetPath(SpecialPath.PreserveNetworkConfigPath);
            adaptersFilePreCommitPath = T.Self.GetPathLore().GetPath(SpecialPath.PreserveNetworkConfigOnPreCommitPath);
            adaptersFilePath = T.Self.GetPathLore().GetPath(SpecialPath.PreserveNetworkConfigOnStartUpPath);
            logger.DebugFormat("InitializeFolderPaths adaptersDirPreCommitPath = {0} adaptersFilePreCommitPath = {1} adaptersFilePath = {2} "
              , adaptersDirPreCommitPath, adaptersFilePreCommitPath, adaptersFilePath);   
        }

        private void SetNetworkProfiles()
        {
            logger.DebugFormat("Setting network adapter configurations");
            // A deserialized file with no NetworkConfig array makes this null, so the loop throws,
            // and SafeOnStartup catches it.
            var allConfigurations = storedNetworkConfiguration.NetworkConfig;
            foreach (NetworkAdapterConfig networkAdapterConfig in allConfigurations)
            {
                SetNetworkProfile(networkAdapterConfig);
            }
        }

        private void SetNetworkProfile(NetworkAdapterConfig networkAdapterConfig)
        {
            logger.DebugFormat("Setting network configurations for {0} mac: {4} ip = {1} subnet = {2} defaultIPGateways = {3}  "
              , networkAdapterConfig.Caption, Join(",", networkAdapterConfig.Ips), Join(",", networkAdapterConfig.ipSubnets)
              , Join(",", networkAdapterConfig.DefaultIPGateways), networkAdapterConfig.MacAddress);
            // Adapters are matched by MAC address, not by caption or position. An adapter absent
            // on this machine is skipped with a warning and the rest still apply. The WMI object
            // is disposed when done.
            using (var managementObject = nicConfigUtil.GetManagmentObjectByMacAddress(networkAdapterConfig.MacAddress)) 
            {
              if (managementObject == null)
              {
                  logger.WarnFormat("Failed to find network adapter {0}, (macAdress: {1}), doing nothing.",
                      networkAdapterConfig.Caption, networkAdapterConfig.MacAddress);
                  return;
              }
              SetAdapterConfiguration(managementObject, networkAdapterConfig);
            }
        }

        public void SetAdapterConfiguration(Common.IManagementObject managementObject, NetworkAdapterConfig networkAdapterConfig)
        {
            // DHCP adapters only get DHCP turned on, while static adapters get their IPv4
            // addresses, subnets and DNS order. Gateways, paired with their cost metrics by
            // position, and WINS servers are written in both cases.
            if (networkAdapterConfig.DhcpEnabled)
            {
                nicConfigUtil.SetAdapterConfigurationEnableDhcp(managementObject);
            }
            else
            {
                nicConfigUtil.SetAdapterConfigurationIp(managementObject, networkAdapterConfig.Ips, networkAdapterConfig.ipSubnets);
                nicConfigUtil.SetAdapterConfigurationDns(managementObject, networkAdapterConfig.DNSServerSearchOrder);
            }
            nicConfigUtil.SetAdapterConfigurationGateWay(managementObject, networkAdapterConfig.DefaultIPGateways, networkAdapterConfig.GatewayCostMetric);
            nicConfigUtil.SetAdapterConfigurationWins(managementObject, networkAdapterConfig.WINSPrimaryServer, networkAdapterConfig.WINSSecondaryServer);
        }

        private void MoveAdapterConfigFromTempToStagingArea()
        {
            // Nothing moves now; the file is only scheduled to go from the pre-commit path to the
            // startup path after boot, where OnStartup looks for it.
            parameters.PivotDrafter.MoveFileAfterBoot(adaptersFilePreCommitPath, adaptersFilePath);
        }

        /// <summary>
        /// Works in two passes joined by MAC address. The configuration objects supply IP settings
        /// and the IPEnabled flag, and the adapter collection supplies the physical flag. Configs
        /// whose MAC matches no adapter entry are kept.
        /// </summary>
        public List<NetworkAdapterConfig> CollectPhysicalNicIp4Configs(IEnumerable<Common.IManagementObject> networkAdapterConfigurationCollection)
        {
            var networkAdapterConfigs = new List<NetworkAdapterConfig>();
            PruneIpDisabledNics(networkAdapterConfigurationCollection, networkAdapterConfigs);
            return PruneVirtualNics(networkAdapterConfigs, nicConfigUtil.NetworkAdapterCollection);
        }

        private void PruneIpDisabledNics(IEnumerable<Common.IManagementObject> networkAdapterConfigurationCollection, List<NetworkAdapterConfig> networkAdapterConfigs)
        {
            foreach (var networkAdapterConfiguration in networkAdapterConfigurationCollection)
            {
                // Each NIC is handled in its own try, so one unreadable configuration drops only
                // that NIC.
                SafePruneIpDisabledForSingleNic(networkAdapterConfigs, networkAdapterConfiguration);
            }
        }

        private void SafePruneIpDisabledForSingleNic(List<NetworkAdapterConfig> networkAdapterConfigs, Common.IManagementObject networkAdapterConfiguration)
        {
            try
                {
                    logger.DebugFormat("SafePruneIpDisabledForSingleNic of adapter: {0}", networkAdapterConfiguration.GetPropertyValue("Caption"));
                    // A null or non-boolean IPEnabled value makes the cast throw, and the catch
                    // below then drops this NIC.
                    if (!IsIpEnabledAdapter(networkAdapterConfiguration))
                    {
                        logger.DebugFormat("IP isn't enabled for adapter {0}", networkAdapterConfiguration.GetPropertyValue("Caption")); 
                        return;
                    }
                    var nicConfig = CreateIp4OnlyConfig(networkAdapterConfiguration);
                    networkAdapterConfigs.Add(nicConfig);
                }
                catch (Exception ex)
                {
                    logger.ErrorFormat("Failed prunning ip disabled NIC, error: {0}", ex);
                }
        }

        private List<NetworkAdapterConfig> PruneVirtualNics(List<NetworkAdapterConfig> networkAdapterConfigs, IEnumerable<Common.IManagementObject> networkAdapterCollection)
        {
            foreach (var networkAdapter in networkAdapterCollection)
            {
                SafePruneVirtualForSingleNic(networkAdapterConfigs, networkAdapter);
            }
            return networkAdapterConfigs;
        }

        private void SafePruneVirtualForSingleNic(List<NetworkAdapterConfig> networkAdapterConfigs, Common.IManagementObject networkAdapter)
        {
            if (networkAdapterConfigs == null) 
                {
                  logger.DebugFormat("SafePruneVirtualForSingleNic {0} networkAdapterConfigs is null",networkAdapter.GetPropertyValue("Caption"));
                  return;
                }
            string mac = null;
            try
            {
                mac = (string)networkAdapter.GetPropertyValue("MACAddress");
                logger.DebugFormat("SafePruneVirtualForSingleNic {0} mac = {1}", networkAdapter.GetPropertyValue("Caption"), mac);
                
                // Adapters without a MAC address cannot be matched to a config and are left alone.
                if (mac != null)
                {
                    // Find returns the first config with this MAC, so with duplicate MACs only one
                    // is removed per adapter entry; the later grouping keeps the first that
                    // remains.
                    NetworkAdapterConfig networkAdapterConfig = networkAdapterConfigs.Find(networkAdapterConfig => mac.Equals(networkAdapterConfig.MacAddress));
                    // No config in the list for this MAC, for instance because IP was disabled on
                    // it, means there is nothing to remove.
                    if (networkAdapterConfig == null)
                    {
                        logger.DebugFormat("could not find physical adapter with MAC address: {0} Caption = {1}", mac, networkAdapter.GetPropertyValue("Caption"));
                        return;
                    }
                    if (IsVirtualAdapter(networkAdapter))
                    {
                        logger.DebugFormat("Prune virtual driver: {0}", networkAdapterConfig.Caption);
                        networkAdapterConfigs.Remove(networkAdapterConfig);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("Failed prunning physical NIC: {0}, error: {1}", mac, ex);
            }
        }
        private bool IsVirtualAdapter(Common.IManagementObject networkAdapter)
        {
            // On XP-family systems every adapter counts as physical, so nothing is pruned.
            // Elsewhere the PhysicalAdapter flag decides, and a null value throws into the
            // caller's catch, which keeps that config.
            if (OsVersionUtils.IsXpAny(osVersion)) 
            {
              logger.DebugFormat("Os version is {0} assuming phyiscal adapter.", osVersion);
              return false;
            }
            return !(bool)networkAdapter.GetPropertyValue("PhysicalAdapter");
        }

        private static bool IsIpEnabledAdapter(Common.IManagementObject networkAdapterConfiguration)
        {
            return (bool)networkAdapterConfiguration.GetPropertyValue("IPEnabled");
        }

        private NetworkAdapterConfig CreateIp4OnlyConfig(Common.IManagementObject networkAdapterConfiguration)
        {
          // The WMI object is wrapped so its arrays can be filtered in place before conversion to
          // the serializable NetworkAdapterConfig.
          var nicConfig = new WmiNicConfig(networkAdapterConfiguration);
          FilterIpv6FilteredIps(nicConfig);
          string s = nicConfig.ToString();
          logger.DebugFormat("CreateIp4OnlyConfig WmiNicConfig = {0} ", s);
          return nicConfig.AsNetworkAdapterConfig(nicConfig);
        }

        private void FilterIpv6FilteredIps(WmiNicConfig nicConfig)
        {
            FilterIpAndSubnetsForIpv4(nicConfig);
            FilterGateWayAndCostMatrixForIpv4(nicConfig);
        }

        private void FilterIpAndSubnetsForIpv4(WmiNicConfig nicConfig)
        {
           List<string> filteredSubnet = new List<string>();
           List<string> filteredIps = new List<string>();
           var ips = nicConfig.Ips ?? new string[0];
           var subnets = nicConfig.IPSubnets ?? new string[0];
           logger.DebugFormat("Nic {1} FilterIpAndSubnetsForIpv4 ips = {0} ", Join(",", ips), nicConfig.Caption);
           logger.DebugFormat("Nic {1} FilterIpAndSubnetsForIpv4 subnets = {0} ", Join(",", subnets), nicConfig.Caption);
           for (int i = 0; i < ips.Length; i++) 
              {
                if (IsValidIp(ips[i])) 
                  {
                    filteredIps.Add(ips[i]);
                    filteredSubnet.Add(subnets[i]);
                  }
              } 
           nicConfig.Ips = filteredIps.ToArray();
           nicConfig.IPSubnets = filteredSubnet.ToArray();
           logger.DebugFormat("After filter Nic {1} nicConfig.Ips = {0} ", Join(",", nicConfig.Ips), nicConfig.Caption);
           logger.DebugFormat("Nic {1} FilterIpAndSubnetsForIpv4 subnets = {0} ", Join(",", nicConfig.IPSubnets), nicConfig.Caption);
        }

        private void FilterGateWayAndCostMatrixForIpv4(WmiNicConfig nicConfig)
        {
          // Uses the same positional pairing as addresses: each kept gateway keeps the cost metric
          // at its index. A valid gateway past the end of the metric array throws and drops the
          // NIC.
          List<string> filteredGateWays = new List<string>(); 
          List<ushort> filteredCostMatrix = new List<ushort>(); 
          var gateWays = nicConfig.DefaultIPGateways ?? new string[0];
          var costMatrix = nicConfig.GatewayCostMetric ?? new ushort[0];
          logger.DebugFormat("Nic {1} FilterGateWayAndCostMatrixForIpv4 gateWays = {0} ", Join(",", gateWays), nicConfig.Caption);
          logger.DebugFormat("Nic {1} FilterGateWayAndCostMatrixForIpv4 costMatrix = {0} ", Join("", new List<ushort>(costMatrix).ConvertAll(i => i.ToString()).ToArray()), nicConfig.Caption);
          for (int i = 0; i < gateWays.Length; i++) 
              {
                if (IsValidIp(gateWays[i])) 
                  {
                    filteredGateWays.Add(gateWays[i]);
                    filteredCostMatrix.Add(costMatrix[i]);
                  }
              } 
           nicConfig.DefaultIPGateways = filteredGateWays.ToArray();
           nicConfig.GatewayCostMetric = filteredCostMatrix.ToArray();
           logger.DebugFormat("FilterGateWayAndCostMatrixForIpv4 After filter Nic {1} filteredGateWays = {0} ", Join(",", nicConfig.DefaultIPGateways), nicConfig.Caption);
           logger.DebugFormat("FilterGateWayAndCostMatrixForIpv4 After Nic {1} filteredCostMatrix = {0} ", Join("", new List<ushort>(nicConfig.GatewayCostMetric).ConvertAll(i => i.ToString()).ToArray()), nicConfig.Caption);
       }

      private static bool IsValidIp(string s)
        {
            string[] ipFragments = s.Split('.');
            if (ipFragments.Length != 4)
                {
                    logger.DebugFormat("Invalid IP format. Valid format is XXX.XXX.XXX.XXX");
                    return false;
                }
            foreach (string st in ipFragments)
                {
                    try
                    {
                        Byte.Parse(st);
                    }
                    catch
                    {
                        logger.DebugFormat("Only values from 0 to 255 allowed");
                        return false;
                    }
                }
            return true;
        }
    }
}
