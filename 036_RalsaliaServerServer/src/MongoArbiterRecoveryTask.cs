using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem.BatchingUnit;
using Ralsalia.Server.Common.MongoServices;

namespace Ralsalia.Server.Server
{
    /// <summary>
    /// Starts this server's Mongo arbiter services that are not running, each period.
    /// </summary>
    public class MongoArbiterRecoveryTask : MongoRecoveryTask
    {
        public MongoArbiterRecoveryTask(IServerCommonEnvironment environment, IMongoMetricManager mongoMetricManager)
            : base(environment, mongoMetricManager, MongoDbUtils.GetArbitterInstallDirectory(), "EvteToMirageMongoDBArbiter", "MongoArbiterRecoveryTask")
        {
        }
    }
}
