using Ralsalia.Common;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Admin
{
    public class RvmApiConnector
    {
        //Server proxy to execute commands on the server
        private IRvmApi serverCfg;
        private readonly string remoteHost;

        /// <summary>
        /// Constructor for control management proxy
        /// </summary>
        /// <param name="remoteHost">host that the proxy will talk with</param>
        public RvmApiConnector(string remoteHost)
        {
            this.remoteHost = remoteHost;
            ResetConnection();
        }

        /// <summary>
        /// close current connection with remote host. Proxy can't be used again
        /// </summary>
        public void Shutdown()
        {
            SafeCloseConnection();
        }

        /// <summary>
        /// Close current connection and recreate it
        /// </summary>
        protected void ResetConnection()
        {
            SafeCloseConnection();

            // The address is rebuilt from remoteHost on every reset, so the host stays fixed for
            // this connector's lifetime.
            serverCfg = new RvmApiProxy(NetUtils.ConstructRvmAddress(remoteHost));
        }

        /// <summary>
        /// Close current connection(if any)
        /// </summary>
        protected void SafeCloseConnection()
        {
            // Nulling the field after closing makes a second Shutdown or reset a no-op instead of
            // closing twice.
            if (serverCfg != null)
            {
                // Close failures are swallowed so a broken connection never blocks ResetConnection
                // from building a fresh proxy.
                try
                {
                    ((RvmApiProxy)serverCfg).Close();
                }
                catch (System.Exception) { } // do nothing
                serverCfg = null;
            }
        }

        /*
         * Rvm policy related operations
         */
        public RvmRestriction AddPolicyObject(RvmRestriction rvmRestriction)
        {
            // After Shutdown the field is null, so this throws NullReferenceException until
            // ResetConnection runs again.
            return serverCfg.CreateRestriction(rvmRestriction);
        }
    }
}
