using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.MongoServices;

namespace Ralsalia.Server.Common.Management.Server.Services
{
    /// <summary>
    /// Brings the MongoDB services in line with the stored nodes: the services of the active nodes
    /// are started (a disabled one too), those of the nodes made inactive are stopped.
    /// </summary>
    public class MongoEnabler : IMongoEnabler
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(MongoEnabler));

        private readonly IStorage storage;
        private readonly ICommonStorageOperations commonStorageOperations;
        private readonly IMongoConfigurer mongoConfigurer;

        public MongoEnabler(IStorage storage, ICommonStorageOperations commonStorageOperations, IMongoConfigurer mongoConfigurer)
        {
            this.storage = storage;
            this.commonStorageOperations = commonStorageOperations;
            this.mongoConfigurer = mongoConfigurer;
        }

        public void EnableDisableMongo()
        {
            IList<MongoServerNode> nodes = storage.RunQuery(s => commonStorageOperations.GetAllMongoServerNodes(s));
            IList<MongoServerNode> active = nodes.Where(n => n.IsActive).ToList();
            IList<MongoServerNode> inactive = nodes.Where(n => !n.IsActive).ToList();
            logger.InfoFormat("Enabling {0} MongoDB services and disabling {1}", active.Count, inactive.Count);
            if (inactive.Count > 0)
            {
                mongoConfigurer.TryToStopMongoServices(inactive);
            }
            if (active.Count > 0)
            {
                mongoConfigurer.TryToStartMongoServices(active, true);
            }
        }
    }
}
