/*
 * Collects static networking helpers: building service URLs from "host[:port]" text, resolving
 * host names to IPv4 or any-family endpoints, comparing addresses by subnet, listing active local
 * IPv4 addresses, and parsing dotted-quad "address/prefix" text. Subnets are packed into one long,
 * with the address in the upper 32 bits and the mask in the lower 32. CreateSubnetMaskV4,
 * CreateIpAddressV4, IsInSameSubnet, IsIncludedInSubnet and DecodeSubnetMaskV4 all share that
 * layout. The static constructor fills two tables that map prefix lengths to masks and back;
 * CreateSubnetMaskV4(string), DecodeSubnetMaskV4 and the 0/0 check in IsIncludedInSubnet depend on
 * them. The resolve helpers log failures and return null, while the address builders let
 * resolution and parse errors reach the caller.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.ActiveDirectory;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Common
{
    /// <summary>
    /// Declared abstract and holds only static members, so it is used without instances.
    /// </summary>
    public abstract class NetUtils
    {
        #region consts & members

        public const string Protocol = "net.tcp";
        public const int DefaultPort = 8000;
        public const string Location = "/RalsaliaServer";

        public const string MgmtProtocol = "http";
        public const int MgmtDefaultPort = 8443;
        public const string MgmtLocation = "/RalsaliaAdmin";

        public const string CvdExplorerProtocol = Protocol;
        public const int CvdExplorerDefaultPort = 8444;
        public const string ExplorerLocation = "/RalsaliaExplorer";

        public const string RvmProtocol = "http";
        public const int RvmDefaultPort = 8443;
        public const string RvmLocation = "/MirageRvm";

        public const string RvmPublicProtocol = "http";
        public const int RvmPublicDefaultPort = 8443;
        public const string RvmPublicLocation = "/MirageRvmPublic";

        public const string Localhost = "localhost";

        public const char IpV4AddressSeparator = '.';
        public const char IpV4AddressMaskSeparator = '/';
        public const int IpV4AddressLength = 4;
        public const int IpV4AddressMinAllowed = 0;
        public const int IpV4AddressMaxAllowed = 255;
        /// <summary>
        /// Prefix lengths below 1 are rejected by CreateSubnetMaskV4(string), so "/0" text never
        /// parses even though the lookup tables hold an entry for 0.
        /// </summary>
        public const int IpV4MaskMinBits = 1;
        public const int IpV4MaskMaxBits = 32;
        /// <summary>
        /// IsIncludedInSubnet(long?, AddressItem) uses this all-ones mask to encode a lone address
        /// as a /32 before comparing it against a subnet.
        /// </summary>
        public const string SingleEndPointMask = "255.255.255.255";

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(NetUtils));
        /// <summary>
        /// Maps a prefix length from 0 to 32 to its 32-bit mask held in a long, e.g. 24 maps to
        /// 0xFFFFFF00.
        /// </summary>
        private static Dictionary<int, long> MaskToLongMap;
        /// <summary>
        /// Reverse of MaskToLongMap; only the 33 contiguous masks are keys, so looking up any other
        /// value throws KeyNotFoundException.
        /// </summary>
        private static Dictionary<long, int> LongToLongMask;

        #endregion 

        #region statics

        /// <summary>
        /// Runs once before any static member is used, so the mask tables are ready for every
        /// caller.
        /// </summary>
        static NetUtils()
        {
            BuildSubnetMaps();
        }

        private static void BuildSubnetMaps()
        {
            MaskToLongMap = new Dictionary<int, long>();
            LongToLongMask = new Dictionary<long, int>();

            long mask = 0;
            MaskToLongMap[0] = mask;
            LongToLongMask[mask] = 0;

            for (int i = 1; i <= IpV4MaskMaxBits; i++)
            {
                // Each step shifts the previous mask right and sets the top bit of the 32-bit
                // range, so ones fill in from the left: 1 gives 0x80000000, 2 gives 0xC0000000 and
                // 32 gives 0xFFFFFFFF. Because the value is a long, these masks stay positive.
                mask = (mask >> 1) | 0x80000000L;
                MaskToLongMap[i] = mask;
                LongToLongMask[mask] = i;
            }
        }

        public static int GetDefaultTransportPort()
        {
            return DefaultPort;
        }

        #region addresses

        /// <summary>
        /// Same as ConstructAddress with MgmtLocation appended, so the default port is
        /// MgmtDefaultPort.
        /// </summary>
        public static String ConstructMgmtAddress(String host)
        {
            return ConstructAddress(host) + MgmtLocation;
        }

        /// <summary>
        /// Built on ConstructAddress, so its default port comes from MgmtDefaultPort, which has the
        /// same value as RvmDefaultPort.
        /// </summary>
        public static String ConstructRvmAddress(String host)
        {
            return ConstructAddress(host) + RvmLocation;
        }

        public static String ConstructAddress(String host)
        {
            int port = MgmtDefaultPort;
            String[] tokens = host.Split(':');

            String hostName = tokens[0];
            IPAddress addr = GetAddress(tokens, hostName, ref port);
            // A port given in host (which must be numeric) replaces MgmtDefaultPort in the address.
            return "http://" + addr + ":" + port;
        }

        /// <summary>
        /// Uses CvdExplorerDefaultPort unless a port follows the colon, and builds a net.tcp URL
        /// that ends in ExplorerLocation.
        /// </summary>
        public static String ConstructExplorerAddress(String host)
        {
            int port = CvdExplorerDefaultPort;
            String[] tokens = host.Split(':');

            String hostName = tokens[0];
            IPAddress addr = GetAddress(tokens, hostName, ref port);
            return "net.tcp://" + addr + ":" + port + ExplorerLocation;
        }

        /// <summary>
        /// Defaults to RvmDefaultPort and appends RvmPublicLocation to an http URL.
        /// </summary>
        public static String ConstructRvmPublicAddress(String host)
        {
            int port = RvmDefaultPort;
            String[] tokens = host.Split(':');

            String hostName = tokens[0];
            IPAddress addr = GetAddress(tokens, hostName, ref port);
            return "http://" + addr + ":" + port + RvmPublicLocation;
        }

        /// <summary>
        /// Resolves the host first, so an unresolvable name throws SocketException before the port
        /// token is parsed. A non-numeric port then throws FormatException from int.Parse. The port
        /// is overwritten only when a second token exists.
        /// </summary>
        private static IPAddress GetAddress(String[] tokens, String hostName, ref int port)
        {
            IPAddress addr = ResolveIpAddress(hostName);
            if (tokens.Length > 1)
            {
                port = int.Parse(tokens[1]);
            }
            return addr;
        }

        #endregion

        #region resolving endpoints

        public static IPEndPoint ResolveHost(String host, int port)
        {
            logger.TraceFormat("Resolving host [{0}:{1}]...", host, port);
            try
            {
                IPAddress address = ResolveIpAddress(host);
                return new IPEndPoint(address, port);
            }
            catch (SocketException sex)
            {
                logger.InfoFormat("Unable to resolve host [{0}:{1}]: {2}", host, port, sex.Message);
                return null;
            }
            catch (Exception ex)
            {
                if (ExceptionUtils.IsExceptionFatal(ex))
                {
                    throw;
                }
                logger.Error("Unhandled error resolving host", ex);
                return null;
            }
        }

        /// <summary>
        /// Works like ResolveHost but goes through ResolveIpAddressV4V6, so a host with only IPv6
        /// addresses still gives an endpoint.
        /// </summary>
        public static IPEndPoint ResolveServer(String hostName, int port)
        {
            logger.TraceFormat("Resolving server {0}:{1}...", hostName, port);
            try
            {
                IPAddress address = ResolveIpAddressV4V6(hostName);
                return new IPEndPoint(address, port);
            }
            catch (SocketException sex)
            {
                logger.InfoFormat("Unable to resolve server [{0}:{1}]: {2}", hostName, port, sex.Message);
                return null;
            }
            catch (Exception ex)
            {
                if (ExceptionUtils.IsExceptionFatal(ex))
                {
                    throw;
                }
                logger.Error("Unhandled error resolving server", ex);
                return null;
            }
        }

        /// <summary>
        /// Returns IPAddress.Any for null or empty input, otherwise the first IPv4 address in DNS
        /// order. A name with only IPv6 addresses throws SocketException, which ResolveHost turns
        /// into null.
        /// </summary>
        public static IPAddress ResolveIpAddress(String hostName)
        {
            if (string.IsNullOrEmpty(hostName))
            {
                return IPAddress.Any;
            }

            var hostaddresses = Dns.GetHostAddresses(hostName);
            foreach (var address in hostaddresses)
            {
                if (address.AddressFamily.Equals(AddressFamily.InterNetwork))
                    return address;
            }
            throw new SocketException();
        }

        /// <summary>
        /// Prefers the first IPv4 address and otherwise falls back to the first address of any
        /// family; SocketException is thrown only when the lookup returns nothing.
        /// </summary>
        public static IPAddress ResolveIpAddressV4V6(String hostName)
        {
            if (string.IsNullOrEmpty(hostName))
            {
                return IPAddress.Any;
            }

            var hostaddresses = Dns.GetHostAddresses(hostName);
            foreach (var address in hostaddresses)
            {
                if (address.AddressFamily.Equals(AddressFamily.InterNetwork))
                    return address;
            }
            if (hostaddresses.Length > 0)
            {
                return hostaddresses[0];
            }
            throw new SocketException();
        }

        #endregion

        #region subnet

        public static IPAddress GetNetworkAddress(IPAddress address, IPAddress mask)
        {
            byte[] addressBytes = address.GetAddressBytes();
            byte[] maskBytes = mask.GetAddressBytes();

            if (addressBytes.Length != maskBytes.Length)
            {
                throw new ArgumentException("Lengths of IP address and subnet mask do not match.");
            }

            byte[] network = new byte[addressBytes.Length];
            for (int i = 0; i < network.Length; i++)
            {
                network[i] = (byte)(addressBytes[i] & (maskBytes[i]));
            }

            return new IPAddress(network);
        }

        public static bool IsInSameSubnet(IPAddress address1, IPAddress mask1, IPAddress address2, IPAddress mask2)
        {
            logger.TraceFormat("Checking for same subnet: {0}/{1} vs {2}/{3}", address1, mask1, address2, mask2);

            if (!mask1.Equals(mask2))
            {
                return false;
            }

            IPAddress network1 = GetNetworkAddress(address1, mask1);
            IPAddress network2 = GetNetworkAddress(address2, mask2);

            return network1.Equals(network2);
        }

        public static bool IsInSameSubnet(UnicastIPAddressInformation address1, UnicastIPAddressInformation address2)
        {
            return IsInSameSubnet(address1.Address, address1.IPv4Mask,
                                  address2.Address, address2.IPv4Mask);
        }

        /// <summary>
        /// Compares the parsed values rather than the text; input that does not parse throws
        /// FormatException.
        /// </summary>
        public static bool IsSameAddress(string address1, string address2)
        {
            IPAddress ipAddress1 = IPAddress.Parse(address1);
            IPAddress ipAddress2 = IPAddress.Parse(address2);

            return (ipAddress1.Equals(ipAddress2));
        }

        #endregion

        /// <summary>
        /// Returns the text before the first colon, e.g. "gw:3128" gives "gw". Without a colon the
        /// whole string is returned; the second brace block runs only when the first did not
        /// return.
        /// </summary>
        public static String GetHost(String proxy)
        {
            if (proxy.Contains(":"))
            {
                return proxy.Substring(0, proxy.IndexOf(":"));
            }
            {
                return proxy;
            }
        }

        /// <summary>
        /// Parses everything after the first colon, so "gw:3128" gives 3128, while "gw:" or "gw:x"
        /// throws FormatException. Without a colon, defaultPort is returned.
        /// </summary>
        public static int GetPort(String proxy, int defaultPort)
        {
            if (proxy.Contains(":"))
            {
                return int.Parse(proxy.Substring(proxy.IndexOf(":") + 1));
            }
            {
                return defaultPort;
            }
        }

        /// <summary>
        /// Returns null when no active, non-loopback IPv4 address was found, including when
        /// enumeration failed before collecting any.
        /// </summary>
        public static UnicastIPAddressInformation GetLocalAddress()
        {
            var addresses = GetLocalAddresses();

            // return the first
            return (addresses.Length > 0) ? addresses[0] : null;
        }

        /// <summary>
        /// Walks every interface, skips loopback interfaces and any that are not Up, and keeps only
        /// IPv4 unicast entries in enumeration order. An exception is logged at info and ends the
        /// walk, so the result holds whatever was collected so far, possibly nothing.
        /// </summary>
        public static UnicastIPAddressInformation[] GetLocalAddresses()
        {
            var addresses = new List<UnicastIPAddressInformation>();

            try
            {
                NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface netInterface in interfaces)
                {
                    if (netInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                        netInterface.OperationalStatus != OperationalStatus.Up)
                    {
                        continue;
                    }

                    var unicastAddresses = netInterface.GetIPProperties().UnicastAddresses;

                    foreach (UnicastIPAddressInformation unicastAddress in unicastAddresses)
                    {
                        IPAddress address = unicastAddress.Address;
                        if (address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            addresses.Add(unicastAddress);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Info("Error getting local IPv4 address", ex);
            }
            return addresses.ToArray();
        }

        #region Active Directory Network

        /// <summary>
        /// Returns the computer's Active Directory site name, or logs at info and returns null when
        /// the lookup throws, e.g. on a machine outside a domain.
        /// </summary>
        public static String GetLocalAdSite()
        {
            try
            {
                ActiveDirectorySite site = ActiveDirectorySite.GetComputerSite();
                return site.Name;
            }
            catch (Exception ex)
            {
                logger.InfoFormat("Unable to get AD site info: {0}", ex.Message);
                return null;
            }
        }

        #endregion

        #region IP address parsing & subnet calculation

        /// <summary>
        /// True only for text of the form "a.b.c.d/n" with each octet from 0 to 255 and n from 1 to
        /// 32.
        /// </summary>
        public static bool VerifyV4AddressMask(String subnet)
        {
            return CreateSubnetMaskV4(subnet).HasValue;
        }

        /// <summary>
        /// Calculates the subnet IP mask represented by the address and mask.
        /// The AddressItem consists on an ip and a subnet mask.<br />
        /// This functions calculates on the subnet represented by the AddressItem, resulting
        /// on a combination where the subnet mask is the original mask, but the IP part
        /// is the IP ANDed with the original mask.
        /// The mask part is 32 bits long and the address part is also 32 bits long.
        /// </summary>
        /// <param name="addressItem">
        /// The address item.
        /// </param>
        /// <returns>Subnet mask as a long.</returns>
        public static long? CreateSubnetMaskV4(AddressItem addressItem)
        {
            var addressEncoded = Ipv4ToLong(addressItem.Address);
            var subnetEncoded = Ipv4ToLong(addressItem.Subnet);
            if (addressEncoded.HasValue && subnetEncoded.HasValue)
            {
                var maskedIp = addressEncoded.Value & subnetEncoded.Value;
                return (maskedIp << IpV4MaskMaxBits) | subnetEncoded.Value;
            }
            return null;
        }

        public static long? CreateIpAddressV4(AddressItem addressItem)
        {
            var addressEncoded = Ipv4ToLong(addressItem.Address);
            var subnetEncoded = Ipv4ToLong(addressItem.Subnet);
            if (addressEncoded.HasValue && subnetEncoded.HasValue)
            {
                return (addressEncoded.Value << IpV4MaskMaxBits) | subnetEncoded.Value;
            }
            return null;
        }

        public static long? CreateSubnetMaskV4(String addressMask)
        {
            if (string.IsNullOrEmpty(addressMask))
            {
                return null;
            }

            var tokens = addressMask.Split(IpV4AddressMaskSeparator);
            if (tokens.Length != 2)
            {
                return null;
            }

            var addressEncoded = Ipv4ToLong(tokens[0]);
            var maskBits = ExtractValidInt(tokens[1], IpV4MaskMinBits, IpV4MaskMaxBits);
            if (addressEncoded.HasValue && maskBits.HasValue)
            {
                long mask = MaskToLongMap[(int)maskBits];
                return (addressEncoded.Value << IpV4MaskMaxBits) | mask;
            }
            return null;
        }

        public static String DecodeSubnetMaskV4(long encodedSubnetMaskV4)
        {
            String addr = LongToIpv4(encodedSubnetMaskV4 >> IpV4MaskMaxBits);
            int maskBits = LongToLongMask[encodedSubnetMaskV4 & uint.MaxValue];

            return string.Format("{0}/{1}", addr, maskBits);
        }

        public static long? Ipv4ToLong(String address)
        {
            if (string.IsNullOrEmpty(address))
            {
                return null;
            }

            var tokens = address.Split(IpV4AddressSeparator);
            if (tokens.Length != IpV4AddressLength)
            {
                return null;
            }

            long result = 0;
            for (int i = 0; i < tokens.Length; i++)
            {
                var val = ExtractValidInt(tokens[i], IpV4AddressMinAllowed, IpV4AddressMaxAllowed);
                if (!val.HasValue)
                {
                    return null;
                }
                result = (result << 8) | (val.Value & 0xff);
            }
            return result;
        }

        /// <summary>
        /// Parses both "a.b.c.d/n" strings; if either is invalid, the result is false.
        /// </summary>
        public static bool IsInSameSubnet(String address1, String address2)
        {
            return IsInSameSubnet(CreateSubnetMaskV4(address1), 
                                  CreateSubnetMaskV4(address2));
        }

        public static bool IsInSameSubnet(long? address1, long? address2)
        {
            // verify sanity
            if (address1 != null && address2 != null)
            {
                // extract masks + addresses
                long mask1 = address1.Value & uint.MaxValue;
                // why do we have the mask ANDed twice? because the extracted addr could contain 'bad' bits sometimes
                long addr1 = (address1.Value >> IpV4MaskMaxBits) & uint.MaxValue & mask1; 

                long mask2 = address2.Value & uint.MaxValue;
                // why do we have the mask ANDed twice? because the extracted addr could contain 'bad' bits sometimes
                long addr2 = (address2.Value >> IpV4MaskMaxBits) & uint.MaxValue & mask2; 

                return (addr1 == addr2 && mask1 == mask2);
            }
            return false;
        }

        /// <summary>
        /// Check if the IP represented in the address is within the subnet provided.<br />
        /// This will to be the equivalent of checking if the address is within the network and
        /// broadcast addresses.
        /// </summary>
        /// <param name="subnet">The subnet to check.</param>
        /// <param name="address">The address to check.</param>
        /// <returns>Returns true if the address is included in the subnet. Otherwise false.</returns>
        public static bool IsIncludedInSubnet(AddressItem subnet, AddressItem address)
        {
            // Encodes the subnet item with its address masked, then delegates. A subnet item that
            // does not parse becomes null and yields false.
            return IsIncludedInSubnet(CreateSubnetMaskV4(subnet), address);
        }

        /// <summary>
        /// Check if the IP represented in the address is within the subnet provided.<br />
        /// This will to be the equivalent of checking if the address is within the network and
        /// broadcast addresses.
        /// </summary>
        /// <param name="subnet">The subnet to check.</param>
        /// <param name="address">The address to check.</param>
        /// <returns>Returns true if the address is included in the subnet. Otherwise false.</returns>
        public static bool IsIncludedInSubnet(long? subnet, AddressItem address)
        {
            if (address != null)
            {
                // Re-encodes the address with SingleEndPointMask as a /32 entry, so the item's own
                // Subnet is ignored.
                return (IsIncludedInSubnet(subnet, CreateSubnetMaskV4(new AddressItem { Address = address.Address, Subnet = SingleEndPointMask })));
            }
            // A null address goes to the private overload, which returns false.
            return IsIncludedInSubnet(subnet, (long?)null);
        }

        private static bool IsIncludedInSubnet(long? subnet, long? address)
        {
            if (address != null)
            {
                // special case which resolves 0/0 the 'catch all'
                if (subnet == null || subnet.Value != MaskToLongMap[0])
                {
                    // remove the address's own mask
                    var addrStitched = (address.Value >> IpV4MaskMaxBits) << IpV4MaskMaxBits;
                    // leave only the subnet's mask portion
                    var subnetStitched = (subnet & uint.MaxValue);
                    // combine to create a fresh entry out of the subnet
                    return IsInSameSubnet(subnet, addrStitched | subnetStitched);
                }
                return true;
            }
            return false;
        }

        public static String LongToIpv4(long encoded)
        {
            StringBuilder addr = new StringBuilder();
            for (int i = 3; i >= 0; --i)
            {
                long value = ((encoded >> (i * 8)) & 0xff);
                addr.Append(value);
                if (i > 0)
                {
                    addr.Append(IpV4AddressSeparator);
                }
            }
            return addr.ToString();
        }

        /// <summary>
        /// Both bounds are inclusive; non-numeric text and out-of-range values both give null.
        /// </summary>
        private static int? ExtractValidInt(String input, int from, int to)
        {
            int val;

            // validate str to integer
            if (!int.TryParse(input, out val))
            {
                return null;
            }
            // validate range
            if (val < @from || val > to)
            {
                return null;
            }
            return val;
        }
        #endregion

        /// <summary>
        /// Looks up Tls12 by name, so on a runtime whose SslProtocols has no such member Enum.Parse
        /// throws and TLS 1.0 is returned instead.
        /// </summary>
        public static SslProtocols GetHighestSupportedTlsVersion()
        {
            try
            {
                return (SslProtocols) (Enum.Parse(typeof (SslProtocols), "Tls12"));
            }
            catch (Exception ex)
            {
                logger.TraceFormat("Client doesn't support TLS 1.2, using TLS 1.0: {0}", ex.Message);
                return SslProtocols.Tls;
            }
        }

        #endregion
    }
}
