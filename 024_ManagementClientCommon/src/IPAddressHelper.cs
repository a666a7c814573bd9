/*
 * Converts a dotted subnet mask string into its prefix length by counting its leading one bits.
 */
using System;
using System.Net;

namespace Management.ClientCommon
{
    public static class IPAddressHelper
    {
        public static uint SubnetToCIDR(string subnetStr)
        {
            var sm = IPAddress.Parse(subnetStr);
            var bytes = sm.GetAddressBytes();
            uint subnetNumeric = (16777216 * Convert.ToUInt32(bytes[0])) +
                                 (65536 * Convert.ToUInt32(bytes[1])) +
                                 (256 * Convert.ToUInt32(bytes[2])) +
                                 Convert.ToUInt32(bytes[3]);
            uint mask = 0x80000000;
            uint count = 0;
            for (int i = 0; i <= 31; i++)
            {
                // if test for match succeeds
                if ((mask & subnetNumeric).Equals(mask))
                {
                    count++;
                    mask >>= 1;
                }
                else
                {
                    break;
                }
            }
            return count;
        }
    }
}
