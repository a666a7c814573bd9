using System;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Registration;

namespace Ralsalia.Management.Server
{
    /// <summary>
    /// The management server is known to the database by the guid its installation keeps in its
    /// common application data folder, in the guid store the server registration tool keeps;
    /// registering that guid gives the management server's id. A guid is made on the first start.
    /// </summary>
    public static class ManagementServerRegistrator
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ManagementServerRegistrator));

        public static int GetRegisterdServerId(IDatabaseEnvironment databaseEnvironment, IFileSystem commonAppDataFs)
        {
            Guid guid = ServerServiceCommonEnvironment.ReadOrCreateGuid(new ServerNodeGuidProvider(commonAppDataFs));
            int serverId = databaseEnvironment.Storage.RunUpdate(session => databaseEnvironment.CommonStorageOperations.RegisterManagementServer(
                session, guid, Environment.MachineName, false, databaseEnvironment.EventLogger));
            logger.InfoFormat("Management server {0} is registered with id {1}", guid, serverId);
            return serverId;
        }

        /// <summary>
        /// Undoes the registration: the database forgets the guid and the guid store goes.
        /// </summary>
        public static void UnregisterManagementServerAtInstallation(IDatabaseEnvironment databaseEnvironment, IFileSystem commonAppDataFs)
        {
            Guid guid;
            try
            {
                guid = new ServerNodeGuidProvider(commonAppDataFs).StoredGuid;
            }
            catch (GuidException)
            {
                return;
            }
            databaseEnvironment.Storage.RunUpdate(session => databaseEnvironment.CommonStorageOperations.UnregisterServer(
                session, guid, databaseEnvironment.EventLogger, true));
            commonAppDataFs.DeleteFile(FileProperties.DiskOnly(ServerNodeGuidProvider.GuidFile));
        }
    }
}
