using System.Linq;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Time;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem.BatchingUnit;
using Ralsalia.Server.Common.MongoServices;

namespace Ralsalia.Server.Server
{
    /// <summary>
    /// Each period ("mongoRecoveryCheckInterval", a minute by default) starts this server's Mongo
    /// arbiter services that are not running.
    /// </summary>
    public class MongoArbiterRecoveryTask : SafeRecursiveTask
    {
        private readonly IServerCommonEnvironment environment;
        private readonly IMongoConfigurer mongoConfigurer;

        public MongoArbiterRecoveryTask(IServerCommonEnvironment environment, IMongoMetricManager mongoMetricManager)
            : base(environment.Scheduler, ConfigParameter.MongoRecoveryCheckInterval, 60000L)
        {
            this.environment = environment;
            string installDirectory = MongoDbUtils.GetArbitterInstallDirectory();
            mongoConfigurer = new MongoConfigurerFactory().CreateMongoConfigurer(environment, new ManagementServiceManager(),
                installDirectory, new MongoReplsetOperations(installDirectory), mongoMetricManager);
            timer = Scheduler.Schedule(Run, "MongoArbiterRecoveryTask");
        }

        private void Run(ITimer t)
        {
            var nodes = environment.Storage.RunQuery(session => environment.CommonStorageOperations.GetMongoServerNode(session, environment.ServerId));
            mongoConfigurer.TryToStartMongoServices(nodes.Where(node => node.ServiceName == "EvteToMirageMongoDBArbiter").ToList());
        }
    }
}
