/*
 * Declares the steps that manage a MongoDB replica set across server nodes: registering the local
 * node and arbiter in the database, configuring the node, starting and stopping Mongo services,
 * checking the security key and replica health, and renaming nodes. IMongoConfigurerFactory builds
 * an instance from a database environment, a service manager, the installation directory,
 * replica-set operations and a metric manager. Each instance is therefore bound to those
 * collaborators.
 */
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem.BatchingUnit;

namespace Ralsalia.Server.Common.MongoServices
{
    public interface IMongoConfigurer
    {
        void AddLocalNodeToDbIfRequired(ServerNode serverNode);
        void AddLocalArbiterToDbIfRequired(string volume, ServerNode serverNode);
        void RefreshNodeList();
        void ConfigureLocalNode();
        /// <summary>
        /// If the optional flag is omitted it is false.
        /// </summary>
        void TryToStartMongoServices(IList<MongoServerNode> allNode, bool tryToStartIfDisabled = false);
        void UpdateReplSetStatus(IList<MongoServerNode> allNode);
        void UpdateLocalArbiterConfig(string volume);
        /// <summary>
        /// Takes a scrambled connection string, the same form that IMongoReplsetOperations accepts
        /// in IsReplicaExists and GetReplicaNodeSize.
        /// </summary>
        void ResetMongoLog(string scrambledConnectionString);
        /// <summary>
        /// If isMgmt is omitted it is true.
        /// </summary>
        bool VerifySecurityKey(bool isMgmt = true);
        bool CreateMongoDataDirectoryIfRequired(string mongoVolume);
        long GetReplicaNodeSize();
        bool TryToStopMongoServices(IList<MongoServerNode> nodes);
        bool AtLeastOneMongoRemainsActiveAfterDisablingMongoNode(MongoServerNode node);
        bool IsReplicaHealthy(IList<MongoServerNode> nodes);
        /// <summary>
        /// Unlike the operations-level call, this takes host names with ports; both return a
        /// string.
        /// </summary>
        string RenameMongoNode(MongoServerNode node, string newHostNameWithPort, string oldHostNameWithPort);
    }

    public interface IMongoConfigurerFactory
    {
        IMongoConfigurer CreateMongoConfigurer(IPureDatabaseEnvironment dbEnvironment,
                                               IManagementServiceManager mongoServiceManager, string installationDir,
                                               IMongoReplsetOperations mongoReplsetOperations,
                                               IMongoMetricManager mongoMetricManager
            );
    }
}
