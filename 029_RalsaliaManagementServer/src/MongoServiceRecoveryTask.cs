using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem.BatchingUnit;
using Ralsalia.Server.Common.MongoServices;

namespace Ralsalia.Management.Server
{
    /// <summary>
    /// Starts this server's Mongo database services that are not running, each period.
    /// </summary>
    public class MongoServiceRecoveryTask : MongoRecoveryTask
    {
        public MongoServiceRecoveryTask(IServerCommonEnvironment environment, IMongoMetricManager mongoMetricManager)
            : base(environment, mongoMetricManager, MongoDbUtils.GetInstallDirectory(), "EvteToMirageMongoDB", "MongoServiceRecoveryTask")
        {
        }
    }
}
