using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace Ralsalia.Desktop.Common
{
    /// <summary>
    /// The SID of this machine's account domain, the prefix of every local user and group SID.
    /// </summary>
    public static class MachineSid
    {
        private const int SECURITY_MAX_SID_SIZE = 68;
        private const int MAX_DOMAIN_NAME = 256;

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LookupAccountName(string lpSystemName, string lpAccountName, byte[] sid,
            ref uint cbSid, StringBuilder referencedDomainName, ref uint cchReferencedDomainName, out int peUse);

        /// <summary>
        /// Looks up the computer name itself, which names the local account domain.
        /// </summary>
        public static SecurityIdentifier Get()
        {
            var sid = new byte[SECURITY_MAX_SID_SIZE];
            uint sidSize = (uint) sid.Length;
            var domain = new StringBuilder(MAX_DOMAIN_NAME);
            uint domainSize = (uint) domain.Capacity;
            int use;
            if (!LookupAccountName(null, Environment.MachineName, sid, ref sidSize, domain, ref domainSize, out use))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            return new SecurityIdentifier(sid, 0);
        }
    }
}
