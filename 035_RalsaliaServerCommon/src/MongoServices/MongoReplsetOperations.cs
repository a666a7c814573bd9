using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using MongoDB.Bson;
using MongoDB.Driver;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.MongoServices
{
    /// <summary>
    /// Keeps the "mirageRS" replica set of the SIS2 Mongo nodes: status, users and the local
    /// node go through the Mongo shell of the installation; membership changes are replica set
    /// reconfigurations sent through the driver.
    /// </summary>
    public class MongoReplsetOperations : IMongoReplsetOperations
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(MongoReplsetOperations));

        private readonly IMongoShellOperations shell;

        public MongoReplsetOperations(string installDirectory)
            : this(new MongoShellOperations(Path.Combine(installDirectory, "bin", "mongo.exe")))
        {
        }

        public MongoReplsetOperations(IMongoShellOperations shell)
        {
            this.shell = shell;
        }

        private static string HostOf(MongoServerNode node)
        {
            return node.HostName + ":" + node.Port;
        }

        public void AddNodeToReplset(MongoDatabase local, MongoServerNode node, bool isArbiter)
        {
            Reconfigure(local, members =>
            {
                int nextId = members.Count == 0 ? 0 : members.Select(m => m["_id"].ToInt32()).Max() + 1;
                var member = new BsonDocument { { "_id", nextId }, { "host", HostOf(node) } };
                if (isArbiter)
                {
                    member.Add("arbiterOnly", true);
                }
                members.Add(member);
                logger.InfoFormat("Adding {0} to the replica set (arbiter: {1})", HostOf(node), isArbiter);
            });
        }

        public void RemoveNodeFromReplset(MongoDatabase local, MongoServerNode node)
        {
            RemoveNodeFromReplset(local, HostOf(node));
        }

        public void RemoveNodeFromReplset(MongoDatabase local, string hostname)
        {
            Reconfigure(local, members =>
            {
                foreach (BsonValue member in members.Where(m => SameHost(m["host"].AsString, hostname)).ToList())
                {
                    logger.InfoFormat("Removing {0} from the replica set", member["host"]);
                    members.Remove(member);
                }
            });
        }

        /// <summary>
        /// Removes the members that no node in the database stands for any more.
        /// </summary>
        public void ClearReplicaset(MongoDatabase local, BsonArray members, IList<MongoServerNode> nodes)
        {
            foreach (BsonValue member in members)
            {
                string host = member["host"].AsString;
                if (!nodes.Any(n => SameHost(HostOf(n), host)))
                {
                    RemoveNodeFromReplset(local, host);
                }
            }
        }

        /// <summary>
        /// The members of the replica set as the local node has them, initiating the set there
        /// first when it has none yet.
        /// </summary>
        public BsonArray GetOrCreateReplicaset(MongoServerNode localNode, IList<MongoServerNode> nodes)
        {
            BsonDocument configuration;
            try
            {
                configuration = shell.GetReplicaConfiguration(localNode);
            }
            catch (Exception e)
            {
                logger.InfoFormat("No replica set on {0} yet ({1}), initiating one", HostOf(localNode), e.Message);
                if (!shell.CreateReplica(localNode))
                {
                    throw new InvalidOperationException("Failed to initiate the replica set on " + HostOf(localNode));
                }
                configuration = shell.GetReplicaConfiguration(localNode);
            }
            return configuration["members"].AsBsonArray;
        }

        public MongoDatabase GetLocalMongoDatabase(string connectionString)
        {
            return MongoDatabase.Create(new Scrambler().Descramble(connectionString));
        }

        public bool CheckIfInReplset(MongoServerNode node, BsonArray members)
        {
            return members.Any(m => SameHost(m["host"].AsString, HostOf(node)));
        }

        /// <summary>
        /// The node's state in the members of a replica set status; Removed when it is not among
        /// them.
        /// </summary>
        public MongoReplicaSetStatus GetNodeReplicaSetStatus(MongoServerNode node, BsonArray members)
        {
            BsonValue member = members.FirstOrDefault(m => SameHost(m["name"].AsString, HostOf(node)));
            if (member == null)
            {
                return MongoReplicaSetStatus.Removed;
            }
            MongoReplicaSetStatus status;
            return Enum.TryParse(member["stateStr"].AsString, true, out status) ? status : MongoReplicaSetStatus.Unknown;
        }

        public bool IsReplicaExists(string scrambledConnectionString)
        {
            try
            {
                BsonDocument reply = GetLocalMongoDatabase(scrambledConnectionString).RunAdminCommand(new BsonDocument("replSetGetStatus", 1));
                return reply["ok"].ToDouble() == 1;
            }
            catch (Exception e)
            {
                logger.DebugFormat("No replica set: {0}", e.Message);
                return false;
            }
        }

        public MongoConnectionStatus GetConnectionStatus(IList<MongoServerNode> nodes)
        {
            return shell.CheckCredentialsAreSet(nodes);
        }

        /// <summary>
        /// The storage size, in bytes, of the SIS2 database.
        /// </summary>
        public long GetReplicaNodeSize(string scrambledConnectionString)
        {
            BsonDocument stats = GetLocalMongoDatabase(scrambledConnectionString).RunCommand(new BsonDocument("dbStats", 1));
            return stats["storageSize"].ToInt64();
        }

        public BsonDocument GetReplicaStatus(IList<MongoServerNode> nodes)
        {
            return shell.GetReplicaStatus(nodes);
        }

        public void CreateMongoUser(MongoServerNode node)
        {
            if (!shell.CreateUser(node))
            {
                throw new InvalidOperationException("Failed to create the Mongo user on " + HostOf(node));
            }
        }

        /// <summary>
        /// Replaces the old host of the local node by the new one in the replica set and returns
        /// the new host.
        /// </summary>
        public string RenameMongoNode(MongoServerNode localNode, string newHostName, string oldHostName)
        {
            var local = MongoDatabase.Create(string.Format("mongodb://{0}/admin?connect=direct", HostOf(localNode)));
            Reconfigure(local, members =>
            {
                foreach (BsonDocument member in members.Where(m => SameHost(m["host"].AsString, oldHostName)).Cast<BsonDocument>())
                {
                    member["host"] = newHostName;
                }
            });
            return newHostName;
        }

        public bool VerifyMongoIsListening(MongoServerNode localNode)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect("localhost", (int)localNode.Port);
                }
                return shell.RunIsMongoRespondingCheck(localNode);
            }
            catch (Exception e)
            {
                logger.DebugFormat("Mongo on port {0} is not listening: {1}", localNode.Port, e.Message);
                return false;
            }
        }

        private static bool SameHost(string first, string second)
        {
            return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads the replica set configuration, lets the change edit its members and writes it back
        /// under the next version.
        /// </summary>
        private static void Reconfigure(MongoDatabase local, Action<BsonArray> change)
        {
            BsonDocument configuration = local.RunAdminCommand(new BsonDocument("replSetGetConfig", 1))["config"].AsBsonDocument;
            change(configuration["members"].AsBsonArray);
            configuration["version"] = configuration["version"].ToInt32() + 1;
            local.RunAdminCommand(new BsonDocument("replSetReconfig", configuration));
        }
    }
}
