using System;
using Ralsalia.Common;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.Registration
{
    /// <summary>
    /// Registers a server node in the database under its GUID and this machine's name, or
    /// unregisters it; the server registration tool runs it at installation.
    /// </summary>
    public class ServerRegistrar
    {
        private readonly IDatabaseEnvironment databaseEnvironment;
        private readonly IEnvironment environment;

        public ServerRegistrar(IDatabaseEnvironment databaseEnvironment, IEnvironment environment)
        {
            this.databaseEnvironment = databaseEnvironment;
            this.environment = environment;
        }

        /// <summary>
        /// A new node, or with reregister the node already known under the GUID; gives its id.
        /// </summary>
        public int RegisterServer(Guid serverGuid, bool reregister)
        {
            return databaseEnvironment.Storage.RunUpdate(session => databaseEnvironment.CommonStorageOperations.RegisterServer(
                session, serverGuid, environment.MachineName, reregister, databaseEnvironment.EventLogger, VersionUtils.GetServerVersion().ToString()));
        }

        /// <summary>
        /// The node is marked down and obsolete; its row stays, so registering the GUID again
        /// takes it back. With doCleanup what the node owns goes too, as when a server is removed:
        /// its bandwidth allocations, so the other servers share its part.
        /// </summary>
        public void UnregisterServer(Guid serverGuid, bool doCleanup)
        {
            ICommonStorageOperations operations = databaseEnvironment.CommonStorageOperations;
            databaseEnvironment.Storage.RunUpdate(session =>
            {
                var node = operations.GetServerNodeByGuid(session, serverGuid);
                operations.UnregisterServer(session, serverGuid, databaseEnvironment.EventLogger, false);
                if (doCleanup && node != null)
                {
                    operations.RemoveServerBandwidthAllocations(session, node.ID);
                }
            });
        }
    }
}
