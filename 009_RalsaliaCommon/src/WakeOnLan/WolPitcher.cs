using System;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using Ralsalia.Common.Logger;

namespace Ralsalia.Common.WakeOnLan
{
    public class WolPitcher : IWolPitcher
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(WolPitcher));
        private const int MacLengthBytes = 6;
        private const int HexCharsInByte = 2;
        private const int WolUdpPort = 0x2FFF;
        private const int PrefixLengthBytes = 6;
        private const int PrefixByteValue = 0xFF;
        private const int NumberOfMacsInMagicPacket = 16;
        private const int PacketStartIndex = 0;

        private readonly IWolClient client;

        public WolPitcher(IWolClient client)
        {
            this.client = client;
        }

        public void WakeOnLan(string macs)
        {
            // Entries are not trimmed, so in "aabbccddeeff, 112233445566" the second entry fails
            // the format check because of its leading space.
            string[] macAdresses = macs.Split(',');
            foreach (string mac in macAdresses)
            {
                try
                {
                    WakeOnLanSingleMac(mac);
                }
                catch (ArgumentException)
                {
                    // Only format errors are caught, and the trace shows the whole input string.
                    // Exceptions from sending propagate and stop the remaining entries.
                    logger.TraceFormat(
                        "Bad MAC address format {0} found while trying to use wake on lan", macs);
                }
            }
        }

        public void WakeOnLanSingleMac(string mac)
        {
            logger.TraceFormat("Broadcasting wake on lan magic packet for MAC {0}", mac);

            if (!MacAddressSanity(mac))
            {
                throw new ArgumentException(string.Format(
                        "Provided MAC adress {0} is not in the correct format: aabbccddeeff", mac));
            }

            byte[] magicPacket = BuildWolMagicPacket(mac);
            client.Send(magicPacket, magicPacket.Length, new IPEndPoint(new IPAddress(0xFFFFFFFF), WolUdpPort));
        }

        private bool MacAddressSanity(string macAddress)
        {
            // Accepts exactly six pairs of hex digits in either case; colons, dashes and dots are
            // rejected.
            Regex r = new Regex("^([0-9A-Fa-f]{2}){6}$");
            if (!r.Match(macAddress).Success)
            {
                return false;
            }
            return true;
        }

        private byte[] BuildWolMagicPacket(string macAddress)
        {
            // 6 prefix bytes plus 16 × 6 MAC bytes gives 102 bytes.
            byte[] magicPacket = new byte[PrefixLengthBytes + (NumberOfMacsInMagicPacket * MacLengthBytes)];
            int offsetInArray = PacketStartIndex;

            offsetInArray = BuildPrefix(magicPacket, offsetInArray);
            BuildMacAddresses(macAddress, magicPacket, offsetInArray);

            return magicPacket;
        }

        private static void BuildMacAddresses(string macAddress, byte[] packet, int locationInPacket)
        {
            for (int i = 0; i < NumberOfMacsInMagicPacket; i++)
            {
                // Each copy returns the next write offset, 12, 18 and so on up to 102.
                locationInPacket = BuildSingleMacAddress(macAddress, packet, locationInPacket);
            }
        }

        private static int BuildSingleMacAddress(string macAddress, byte[] packet, int locationInPacket)
        {
            // Restarts at character 0 for every copy, reading characters 0-1, 2-3, up to 10-11.
            int macByteCounter = PacketStartIndex;

            for (int i = 0; i < MacLengthBytes; i++)
            {
                packet[locationInPacket++] = ParseMacByte(macAddress, macByteCounter);
                macByteCounter += HexCharsInByte;
            }
            return locationInPacket;
        }

        private static byte ParseMacByte(string macAddress, int macByteCounter)
        {
            // Parses two hex characters into one byte, e.g. "a5" gives 0xA5.
            return byte.Parse(macAddress.Substring(macByteCounter, HexCharsInByte), NumberStyles.HexNumber);
        }

        private static int BuildPrefix(byte[] packet, int locationInPacket)
        {
            for (int i = 0; i < PrefixLengthBytes; i++)
            {
                packet[locationInPacket++] = PrefixByteValue;
            }
            return locationInPacket;
        }
    }
}
