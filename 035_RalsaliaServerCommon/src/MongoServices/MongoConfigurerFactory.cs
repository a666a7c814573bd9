using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem.BatchingUnit;

namespace Ralsalia.Server.Common.MongoServices
{
    public class MongoConfigurerFactory : IMongoConfigurerFactory
    {
        public IMongoConfigurer CreateMongoConfigurer(IPureDatabaseEnvironment dbEnvironment, IManagementServiceManager mongoServiceManager,
            string installationDir, IMongoReplsetOperations mongoReplsetOperations, IMongoMetricManager mongoMetricManager)
        {
            return new MongoConfigurer(dbEnvironment, mongoServiceManager, installationDir, mongoReplsetOperations, mongoMetricManager);
        }
    }
}
