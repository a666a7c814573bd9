// Stand-in for the connection to a vCenter or ESX host (the VIM web service), which is
// outside code this build does not have: connecting always fails, so the management server's
// start-up check of the configured host logs that it cannot connect.
using System;

namespace Ralsalia.Management.Server
{
    public class VimServiceWrapper : IDisposable
    {
        public VimServiceWrapper(string host, string user, string password)
        {
            throw new NotSupportedException("No VIM service client in this build to connect to " + host);
        }

        public void Dispose()
        {
        }
    }
}
