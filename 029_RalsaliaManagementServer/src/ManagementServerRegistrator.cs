using System;
using System.IO;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Management.Server
{
    /// <summary>
    /// The management server is known to the database by the guid its installation keeps in its
    /// common application data folder ("managementGuidLocation" names another file); registering
    /// that guid gives the management server's id. A guid is made on the first start.
    /// </summary>
    public static class ManagementServerRegistrator
    {
        private const string GuidFileName = "ManagementGuid.txt";
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ManagementServerRegistrator));

        public static int GetRegisterdServerId(IDatabaseEnvironment databaseEnvironment, IFileSystem commonAppDataFs)
        {
            Guid guid = ReadGuid(commonAppDataFs) ?? WriteNewGuid(commonAppDataFs);
            int serverId = databaseEnvironment.Storage.RunUpdate(session => databaseEnvironment.CommonStorageOperations.RegisterManagementServer(
                session, guid, Environment.MachineName, false, databaseEnvironment.EventLogger));
            logger.InfoFormat("Management server {0} is registered with id {1}", guid, serverId);
            return serverId;
        }

        /// <summary>
        /// Undoes the registration: the database forgets the guid and the guid file goes.
        /// </summary>
        public static void UnregisterManagementServerAtInstallation(IDatabaseEnvironment databaseEnvironment, IFileSystem commonAppDataFs)
        {
            Guid? guid = ReadGuid(commonAppDataFs);
            if (guid == null)
            {
                return;
            }
            databaseEnvironment.Storage.RunUpdate(session => databaseEnvironment.CommonStorageOperations.UnregisterServer(
                session, guid.Value, databaseEnvironment.EventLogger, true));
            commonAppDataFs.DeleteFile(FileProperties.DiskOnly(GuidFile));
        }

        private static string GuidFile
        {
            get { return ConfigEnvironment.GetConfigString(ConfigParameter.ManagementGuidLocation, GuidFileName); }
        }

        private static Guid? ReadGuid(IFileSystem fs)
        {
            try
            {
                using (var reader = new StreamReader(new StreamWrapper(fs.OpenFile(FileProperties.DiskOnly(GuidFile), FileMode.Open, FileAccess.Read))))
                {
                    return new Guid(reader.ReadToEnd().Trim());
                }
            }
            catch (FileNotFoundException)
            {
                return null;
            }
        }

        private static Guid WriteNewGuid(IFileSystem fs)
        {
            Guid guid = Guid.NewGuid();
            using (var writer = new StreamWriter(new StreamWrapper(fs.OpenFile(FileProperties.DiskOnly(GuidFile), FileMode.Create, FileAccess.Write))))
            {
                writer.Write(guid.ToString());
            }
            return guid;
        }
    }
}
