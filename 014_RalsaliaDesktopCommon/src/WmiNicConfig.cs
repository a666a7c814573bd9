/*
 * Reads one network adapter configuration object into a typed snapshot, formats it for logging and
 * copies it into a NetworkAdapterConfig. The constructor fetches every value once by property name
 * through typed casts, so later reads come from fields, not from the management object. The DNS
 * search order is flattened into one comma-separated string, while addresses, subnets, gateways
 * and gateway metrics stay arrays.
 */
using System;
using System.Collections.Generic;

using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Common
{
    /// <summary>
    /// Wrapper class for Win32_NetworkAdapterConfiguration
    /// </summary>
    public class WmiNicConfig
    {
        /// <summary>
        /// Turns each gateway metric into decimal text for ToString.
        /// </summary>
        private static readonly Converter<UInt16, string> CostConvertor = new Converter<ushort, string>(delegate(UInt16 i) { return i.ToString(); });

        private string caption;
        private string dnsServerSearchOrder;
        private string[] ips;
        private string[] ipSubnets;
        private string[] defaultIPGateways;
        private UInt16[] gatewayCostMetric;
        private bool dhcpEnabled;
        private string macAddress;
        private string winsPrimaryServer;
        private string winsSecondaryServer;
        /// <summary>
        /// Read only by the Get*Property helpers, all of which run during construction.
        /// </summary>
        private readonly IManagementObject networkAdapterConfiguration;

        public override string ToString()
        {
            // A null address, subnet, gateway or metric array prints as an empty
            // string. The metrics are joined with no separator, so 10
            // and 20 print as "1020".
            return string.Format("Network Adapter: Name = {0}  DHCP: {6} Mac Address: {1} Ips: {2}  Subnets: {3} Gateway: {4} CostMetric: {5} Wins Primary: {7}  Wins Sec: {8}  DNS: {9}",
                                 Caption,
                                 MacAddress,
                                 SafeGetArrayProperty(Ips),
                                 SafeGetArrayProperty(IPSubnets),
                                 SafeGetArrayProperty(DefaultIPGateways),
                                 GatewayCostMetric == null ? "" : string.Join("", new List<ushort>(GatewayCostMetric).ConvertAll(CostConvertor).ToArray()),
                                 DhcpEnabled,
                                 WinsPrimaryServer,
                                 WinsSecondaryServer,
                                 DnsServerSearchOrder);
        }

        public WmiNicConfig(IManagementObject networkAdapterConfiguration)
        {
            this.networkAdapterConfiguration = networkAdapterConfiguration;

            Caption = GetStringProperty("Caption");
            // Example: a search order of {"x","y"} is stored as "x,y", and a null array is stored
            // as "".
            DnsServerSearchOrder = SafeGetArrayProperty(GetStringArrayProperty("DNSServerSearchOrder"));
            Ips = GetStringArrayProperty("IPAddress");
            IPSubnets = GetStringArrayProperty("IPSubnet");
            DefaultIPGateways = GetStringArrayProperty("DefaultIPGateway");
            GatewayCostMetric = GetUshortArrayProperty("GatewayCostMetric");
            // Unboxing a null value to bool throws, so a missing DHCPEnabled value fails
            // construction instead of giving false.
            DhcpEnabled = GetBoolProperty("DHCPEnabled");
            MacAddress = GetStringProperty("MACAddress");
            WinsPrimaryServer = GetStringProperty("WINSPrimaryServer");
            WinsSecondaryServer = GetStringProperty("WINSSecondaryServer");
        }

        private string GetStringProperty(string propertyName)
        {
            // A value of another type throws InvalidCastException; null passes through unchanged
            // for the string and array helpers.
            return (string) networkAdapterConfiguration.GetPropertyValue(propertyName);
        }

        private string[] GetStringArrayProperty(string propertyName)
        {
            return (string[]) networkAdapterConfiguration.GetPropertyValue(propertyName);
        }

        private UInt16[] GetUshortArrayProperty(string propertyName)
        {
            return (UInt16[])networkAdapterConfiguration.GetPropertyValue(propertyName);
        }

        private bool GetBoolProperty(string propertyName)
        {
            return (bool) networkAdapterConfiguration.GetPropertyValue(propertyName);
        }

        public string Caption
        {
            get { return caption; }
            private set { caption = value; }
        }

        public string DnsServerSearchOrder
        {
            get { return dnsServerSearchOrder; }
            private set { dnsServerSearchOrder = value; }
        }

        public string WinsSecondaryServer
        {
            get { return winsSecondaryServer; }
            private set { winsSecondaryServer = value; }
        }

        public string WinsPrimaryServer
        {
            get { return winsPrimaryServer; }
            private set { winsPrimaryServer = value; }
        }

        public string MacAddress
        {
            get { return macAddress; }
            private set { macAddress = value; }
        }

        public bool DhcpEnabled
        {
            get { return dhcpEnabled; }
            private set { dhcpEnabled = value; }
        }

        /// <summary>
        /// Unlike the scalar properties, the array properties have public setters, so ToString and
        /// AsNetworkAdapterConfig see any array assigned after construction.
        /// </summary>
        public UInt16[] GatewayCostMetric
        {
            get { return gatewayCostMetric; }
            set { gatewayCostMetric = value; }
        }

        public string[] DefaultIPGateways
        {
            get { return defaultIPGateways; }
            set { defaultIPGateways = value; }
        }

        public string[] IPSubnets
        {
            get { return ipSubnets; }
            set { ipSubnets = value; }
        }

        public string[] Ips
        {
            get { return ips; }
            set { ips = value; }
        }

        private static string SafeGetArrayProperty(string[] property)
        {
            try
            {
                // A null array makes string.Join throw, and the catch turns that into ""; null
                // elements join as empty, so {"a",null,"b"} gives "a,,b".
                return string.Join(",", property);
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Copies from the nicConfig argument, not from this instance; the arrays are assigned by
        /// reference, so the result shares them with the source.
        /// </summary>
        public NetworkAdapterConfig AsNetworkAdapterConfig(WmiNicConfig nicConfig)
        {
            return new NetworkAdapterConfig
            {
                Caption = nicConfig.Caption,
                DNSServerSearchOrder = nicConfig.DnsServerSearchOrder,
                Ips = nicConfig.Ips,
                ipSubnets = nicConfig.IPSubnets,
                DefaultIPGateways = nicConfig.DefaultIPGateways,
                GatewayCostMetric = nicConfig.GatewayCostMetric,
                DhcpEnabled = nicConfig.DhcpEnabled,
                MacAddress = nicConfig.MacAddress,
                WINSPrimaryServer = nicConfig.WinsPrimaryServer,
                WINSSecondaryServer = nicConfig.WinsSecondaryServer
            };
        }
    }
}
