using System;

namespace Ralsalia.Server.Common.Management.Server.Server
{
    /// <summary>
    /// The version of the running server, taken from its assembly.
    /// </summary>
    public static class RalsaliaAssembly
    {
        public static Version AssemblyVersion
        {
            get { return typeof(RalsaliaAssembly).Assembly.GetName().Version; }
        }
    }
}
