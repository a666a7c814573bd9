using System.Linq;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Time;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem.BatchingUnit;
using Ralsalia.Server.Common.MongoServices;

namespace Ralsalia.Management.Server
{
    /// <summary>
    /// Each period ("mongoRecoveryCheckInterval", a minute by default) starts this server's Mongo
    /// database services that are not running.
    /// </summary>
    public class MongoServiceRecoveryTask : SafeRecursiveTask
    {
        private readonly IServerCommonEnvironment environment;
        private readonly IMongoConfigurer mongoConfigurer;

        public MongoServiceRecoveryTask(IServerCommonEnvironment environment, IMongoMetricManager mongoMetricManager)
            : base(environment.Scheduler, ConfigParameter.MongoRecoveryCheckInterval, 60000L)
        {
            this.environment = environment;
            string installDirectory = MongoDbUtils.GetInstallDirectory();
            mongoConfigurer = new MongoConfigurerFactory().CreateMongoConfigurer(environment, new ManagementServiceManager(),
                installDirectory, new MongoReplsetOperations(installDirectory), mongoMetricManager);
            timer = Scheduler.Schedule(Run, "MongoServiceRecoveryTask");
        }

        private void Run(ITimer t)
        {
            var nodes = environment.Storage.RunQuery(session => environment.CommonStorageOperations.GetMongoServerNode(session, environment.ServerId));
            mongoConfigurer.TryToStartMongoServices(nodes.Where(node => node.ServiceName == "EvteToMirageMongoDB").ToList());
        }
    }
}
