/*
 * Declares a Wake-on-LAN sender that takes the target MAC address as a string.
 */
using System.Data.SqlClient;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Ralsalia.Common.WakeOnLan
{
    public interface IWolPitcher
    {
        void WakeOnLan(string mac);
    }
}
