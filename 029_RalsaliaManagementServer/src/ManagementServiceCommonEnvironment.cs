using Ralsalia.Common.FileSystem;
using Ralsalia.Net;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem.BatchingUnit;

namespace Ralsalia.Management.Server
{
    /// <summary>
    /// The management server's common environment: the server's, under the id the management
    /// server registered with, and with the Mongo metric manager it reports to.
    /// </summary>
    public class ManagementServiceCommonEnvironment : ServerServiceCommonEnvironment
    {
        public ManagementServiceCommonEnvironment(IDatabaseEnvironment databaseEnvironment, IFileSystem localFileSystem,
                                                  INetEnvironment netEnvironment, int serverId, IMongoMetricManager mongoMetricManager)
            : base(databaseEnvironment, netEnvironment, serverId)
        {
            MongoMetricManager = mongoMetricManager;
        }

        public IMongoMetricManager MongoMetricManager { get; private set; }
    }
}
