/*
 * Reads the local machine's WMI network adapter and adapter configuration instances from
 * root\cimv2 in the constructor, then lets callers find a configuration by MAC address and change
 * it. Each setter packs its arguments into the argument array of a WMI method and invokes
 * SetWINSServer, EnableStatic, EnableDHCP, SetGateways or SetDNSServerSearchOrder on the object it
 * is given. The returned value is only logged at debug level; it is neither checked nor passed
 * back to the caller.
 */
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Shims
{
    internal class WmiNicConfigUtils
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(WmiNicConfigUtils));
        private IEnumerable<IManagementObject> networkAdapterConfigurationCollection;
        private IEnumerable<IManagementObject> networkAdapterCollection;

        /// <summary>
        /// GetInstances is called once per class here, and later lookups enumerate these stored
        /// results; no setter refreshes them.
        /// </summary>
        public WmiNicConfigUtils()
        {
            // NetworkAdapterCollection is filled too, but GetManagmentObjectByMacAddress searches
            // only the configuration collection.
            NetworkAdapterConfigurationCollection = GetNicConfigurations();
            NetworkAdapterCollection = GetNics();
        }

        public IEnumerable<IManagementObject> NetworkAdapterConfigurationCollection
        {
            get { return networkAdapterConfigurationCollection; }
            private set { networkAdapterConfigurationCollection = value; }
        }

        public IEnumerable<IManagementObject> NetworkAdapterCollection
        {
            get { return networkAdapterCollection; }
            private set { networkAdapterCollection = value; }
        }

        private IEnumerable<IManagementObject> GetNics()
        {
            IManagementClass networkAdapterConfigurationCreator = T.Self.CreateManagementClass(@"\\localhost\root\cimv2", "Win32_NetworkAdapter");
            return networkAdapterConfigurationCreator.GetInstances();
        }

        private IEnumerable<IManagementObject> GetNicConfigurations()
        {
            IManagementClass networkAdapterConfigurationCreator = T.Self.CreateManagementClass(@"\\localhost\root\cimv2", "Win32_NetworkAdapterConfiguration");
            return networkAdapterConfigurationCreator.GetInstances();
        }

        /// <summary>
        /// Returns the first non-null configuration whose MACAddress equals macAddress, or null
        /// when none does. string.Equals(object) is ordinal and case-sensitive and needs a string
        /// property, so "00:1a" does not match "00:1A". A null macAddress throws.
        /// </summary>
        public IManagementObject GetManagmentObjectByMacAddress(string macAddress)
        {
            foreach (var managementObject in networkAdapterConfigurationCollection)
            {
                if (managementObject != null &&
                    macAddress.Equals(managementObject.GetPropertyValue("MACAddress")))
                {
                    return managementObject;
                }
            }

            return null;
        }

        public void SetAdapterConfigurationWins(IManagementObject managementObject, string winsPrimary, string winsSecondary)
        {
            // Null arguments become empty strings, so SetWINSServer always receives two string
            // values.
            winsPrimary = winsPrimary ?? string.Empty;
            winsSecondary = winsSecondary ?? string.Empty;
            object[] parameters = new object[] { winsPrimary, winsSecondary };

            object result = managementObject.InvokeMethod("SetWINSServer", parameters);

            logger.DebugFormat("Invoked {0} with params: winsPrimary: {1}, winsSecondary: {2}, returned with error code: {3}", "SetWINSServer", winsPrimary, winsSecondary, result);
        }

        public void SetAdapterConfigurationIp(IManagementObject managementObject, string[] ipAddresses, string[] subnetMask)
        {
            // Both arrays are passed as whole arguments, pairing addresses and masks by position.
            // Both must be non-null, because the log line joins them.
            object[] parameters = new object[] { ipAddresses, subnetMask };

            object result = managementObject.InvokeMethod("EnableStatic", parameters);

            logger.DebugFormat(
                "Invoked {0} with params: ipAddresses: {1}, subnetMask: {2}, returned with error code: {3}",
                "EnableStatic",
                string.Join(", ", ipAddresses),
                string.Join(", ", subnetMask),
                result);
        }

        public void SetAdapterConfigurationEnableDhcp(IManagementObject managementObject)
        {
            object result = managementObject.InvokeMethod("EnableDHCP", new object[] { });
            logger.DebugFormat("Invoked {0}, returned with error code: {1}", "EnableDHCP", result);
        }

        public void SetAdapterConfigurationGateWay(IManagementObject managementObject, string[] defaultIPGateway, ushort[] gatewayCostMetric)
        {
            // For example, a gatewayCostMetric of {1, 20} is logged as "1, 20"; the ushort values
            // become strings only for that join.
            object[] parameters = new object[] { defaultIPGateway, gatewayCostMetric };

            object result = managementObject.InvokeMethod("SetGateways", parameters);

            logger.DebugFormat(
                "Invoked {0} with params: defaultIPGateway: {1}, gatewayCostMetric: {2}, returned with error code: {3}",
                "SetGateways",
                string.Join(", ", defaultIPGateway),
                string.Join(", ", gatewayCostMetric.Select(x => x.ToString()).ToArray()),
                result);
        }

        public void SetAdapterConfigurationDns(IManagementObject managementObject, string dnsSearchOrder)
        {
            object[] parameters = new object[] { dnsSearchOrder.Split(',') };

            object result = managementObject.InvokeMethod("SetDNSServerSearchOrder", parameters);

            logger.DebugFormat(
                "Invoked {0} with params: ipAddresses: {1}, returned with error code: {2}",
                "SetDNSServerSearchOrder",
                dnsSearchOrder,
                result);
        }
    }
}
