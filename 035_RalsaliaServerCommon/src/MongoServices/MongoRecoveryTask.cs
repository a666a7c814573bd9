using System.Linq;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Time;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem.BatchingUnit;

namespace Ralsalia.Server.Common.MongoServices
{
    /// <summary>
    /// Each period ("mongoRecoveryCheckInterval", a minute by default) starts this server's Mongo
    /// services of one service name that are not running. The management server's database task
    /// and the server's arbiter task differ only in install directory and service name.
    /// </summary>
    public abstract class MongoRecoveryTask : SafeRecursiveTask
    {
        private readonly IServerCommonEnvironment environment;
        private readonly IMongoConfigurer mongoConfigurer;
        private readonly string serviceName;

        protected MongoRecoveryTask(IServerCommonEnvironment environment, IMongoMetricManager mongoMetricManager,
            string installDirectory, string serviceName, string taskName)
            : base(environment.Scheduler, ConfigParameter.MongoRecoveryCheckInterval, 60000L)
        {
            this.environment = environment;
            this.serviceName = serviceName;
            mongoConfigurer = new MongoConfigurerFactory().CreateMongoConfigurer(environment, new ManagementServiceManager(),
                installDirectory, new MongoReplsetOperations(installDirectory), mongoMetricManager);
            timer = Scheduler.Schedule(Run, taskName);
        }

        private void Run(ITimer t)
        {
            var nodes = environment.Storage.RunQuery(session => environment.CommonStorageOperations.GetMongoServerNode(session, environment.ServerId));
            mongoConfigurer.TryToStartMongoServices(nodes.Where(node => node.ServiceName == serviceName).ToList());
        }
    }
}
