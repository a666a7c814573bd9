/*
 * Declares Mongo actions driven by command text or scripts: creating a user or replica, reading
 * status and configuration, checking credentials and responsiveness. It also declares enums for
 * connection state and for the outcome of a stats query.
 */
using System.Collections.Generic;
using MongoDB.Bson;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.MongoServices
{
    public interface IMongoShellOperations
    {
        bool CreateUser(MongoServerNode node);
        bool CreateReplica(MongoServerNode node);
        BsonDocument GetReplicaStatus(IList<MongoServerNode> nodes);
        BsonDocument GetReplicaConfiguration(MongoServerNode localNode);
        MongoConnectionStatus CheckCredentialsAreSet(IList<MongoServerNode> nodes);
        /// <summary>
        /// Commands go in as a list of strings and the output comes back as one string; arguments
        /// is null when omitted.
        /// </summary>
        string ExecuteMongoCommand(IList<string> commands, string arguments = null);
        string RunMirageScript(IEnumerable<string> args, MongoServerNode localNode);
        bool RunIsMongoRespondingCheck(MongoServerNode localNode);
    }

    /// <summary>
    /// Implicit values run from Unknown at 0 to Configured at 5.
    /// </summary>
    public enum MongoConnectionStatus
    {
        Unknown,
        NotConnected,
        CredentialsNotSet,
        NotAutorized,
        NoReplica,
        Configured
    }

    public enum MongoStatsQueryResult
    {
        Found,
        NotFound,
        Error
    }
}
