using System;
using Ralsalia.Common;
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
        /// The node is marked down and obsolete. The cleanup of a server's registration is that
        /// the node row stays as obsolete, so nothing more is removed with doCleanup.
        /// </summary>
        public void UnregisterServer(Guid serverGuid, bool doCleanup)
        {
            databaseEnvironment.Storage.RunUpdate(session => databaseEnvironment.CommonStorageOperations.UnregisterServer(
                session, serverGuid, databaseEnvironment.EventLogger, false));
        }
    }
}
