using System;
using System.Runtime.InteropServices;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Whether this machine is joined to a domain, and whether its secure channel to a domain
    /// controller works (netapi32).
    /// </summary>
    public static class DomainHealth
    {
        private const int NetSetupDomainName = 3;
        private const uint NETLOGON_CONTROL_TC_QUERY = 6;
        private const uint NETLOGON_INFO_2_LEVEL = 2;

        public static bool InDomain()
        {
            string domain;
            return DomainName(out domain);
        }

        public static bool TrustedChannel()
        {
            string domain;
            if (!DomainName(out domain))
            {
                return false;
            }

            IntPtr data = Marshal.StringToHGlobalUni(domain);
            IntPtr info;
            try
            {
                if (I_NetLogonControl2(null, NETLOGON_CONTROL_TC_QUERY, NETLOGON_INFO_2_LEVEL, ref data, out info) != 0)
                {
                    return false;
                }
            }
            finally
            {
                Marshal.FreeHGlobal(data);
            }

            try
            {
                var info2 = (NETLOGON_INFO_2)Marshal.PtrToStructure(info, typeof(NETLOGON_INFO_2));
                return info2.netlog2_tc_connection_status == 0;
            }
            finally
            {
                NetApiBufferFree(info);
            }
        }

        private static bool DomainName(out string domain)
        {
            IntPtr name;
            int status;
            domain = null;
            if (NetGetJoinInformation(null, out name, out status) != 0)
            {
                return false;
            }
            try
            {
                domain = Marshal.PtrToStringUni(name);
                return status == NetSetupDomainName;
            }
            finally
            {
                NetApiBufferFree(name);
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NETLOGON_INFO_2
        {
            public uint netlog2_flags;
            public uint netlog2_pdc_connection_status;
            public string netlog2_trusted_dc_name;
            public uint netlog2_tc_connection_status;
        }

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetGetJoinInformation(string server, out IntPtr name, out int status);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int I_NetLogonControl2(string serverName, uint functionCode, uint queryLevel,
            ref IntPtr data, out IntPtr buffer);

        [DllImport("netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr buffer);
    }
}
