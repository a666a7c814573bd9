using System;
using System.IO;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.MongoServices
{
    /// <summary>
    /// Where the Mongo installation of this program lies, and how it reaches the SIS2 Mongo
    /// replica set.
    /// </summary>
    public static class MongoDbUtils
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(MongoDbUtils));

        /// <summary>
        /// The MongoDB folder beside the program (the management server's data node).
        /// </summary>
        public static string GetInstallDirectory()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MongoDB");
        }

        /// <summary>
        /// The MongoDB folder beside the server program, from which its arbiter runs.
        /// </summary>
        public static string GetArbitterInstallDirectory()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MongoDB");
        }

        /// <summary>
        /// Scrambles a plain Mongo connection string as the configuration keeps it.
        /// </summary>
        public static string GetScrambledMongoConnectionString(string connectionString)
        {
            return new Scrambler().Scramble(connectionString);
        }

        /// <summary>
        /// Sets the SIS2 connection string ("mongoDBConnectionString") from the Mongo nodes the
        /// database lists, unless the configuration asks to use only its own.
        /// </summary>
        public static void PrepareSis2Connection(IPureDatabaseEnvironment databaseEnvironment, IConfigEnvironmentProvider configProvider)
        {
            if (ConfigEnvironment.GetConfigBool(ConfigParameter.UseOnlyMongoDbConnectionString, false)
                && configProvider.HasConfigString(ConfigParameter.MongoScrambledConnectionString))
            {
                logger.Info("Using the configured SIS2 connection string only");
                return;
            }
            var nodes = databaseEnvironment.Storage.RunQuery(s => databaseEnvironment.CommonStorageOperations.GetAllMongoServerNodes(s)).ToList();
            configProvider.SetConfigString(ConfigParameter.MongoScrambledConnectionString,
                MongoConfigurer.CreateScrambledMongoConnectionString(nodes, false));
            logger.InfoFormat("SIS2 connection prepared over {0} Mongo nodes", nodes.Count);
        }
    }
}
