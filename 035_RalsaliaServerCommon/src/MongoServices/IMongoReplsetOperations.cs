/*
 * Declares replica-set operations expressed with MongoDB driver types: adding and removing members
 * through the local database, reading or creating the member array, status, size and connection
 * queries, user creation, renaming and a listening check. Members travel as a BsonArray, so an
 * array from GetOrCreateReplicaset fits CheckIfInReplset, GetNodeReplicaSetStatus and
 * ClearReplicaset.
 */
using System.Collections.Generic;
using MongoDB.Bson;
using MongoDB.Driver;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.MongoServices
{
    public interface IMongoReplsetOperations
    {
        void AddNodeToReplset(MongoDatabase local, MongoServerNode node, bool isArbiter);
        void RemoveNodeFromReplset(MongoDatabase local, MongoServerNode node);
        /// <summary>
        /// This overload identifies the member by host name alone instead of a MongoServerNode.
        /// </summary>
        void RemoveNodeFromReplset(MongoDatabase local, string hostname);
        void ClearReplicaset(MongoDatabase local, BsonArray members, IList<MongoServerNode> nodes);
        BsonArray GetOrCreateReplicaset(MongoServerNode localNode, IList<MongoServerNode> nodes);
        /// <summary>
        /// Yields the MongoDatabase handle that the add, remove and clear calls take as their first
        /// argument.
        /// </summary>
        MongoDatabase GetLocalMongoDatabase(string connectionString);
        bool CheckIfInReplset(MongoServerNode node, BsonArray members);
        MongoReplicaSetStatus GetNodeReplicaSetStatus(MongoServerNode node, BsonArray members);
        bool IsReplicaExists(string scrambledConnectionString);
        MongoConnectionStatus GetConnectionStatus(IList<MongoServerNode> nodes);
        long GetReplicaNodeSize(string scrambledConnectionString);
        /// <summary>
        /// Get mongo replica status
        /// </summary>
        /// <param name="nodes">list of mongo nodes</param>
        /// <returns>bson document</returns>
        BsonDocument GetReplicaStatus(IList<MongoServerNode> nodes);
        /// <summary>
        /// Creates a mirage user in  mongo database
        /// </summary>
        void CreateMongoUser(MongoServerNode node);
        string RenameMongoNode(MongoServerNode localNode, string newHostName, string oldHostName);
        bool VerifyMongoIsListening(MongoServerNode localNode);
    }
}
