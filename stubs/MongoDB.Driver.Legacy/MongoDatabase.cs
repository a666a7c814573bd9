// Stand-in for the legacy MongoDB driver's MongoDatabase: a database handle on which commands
// run. It hands each command on to the served MongoDB.Driver.
using MongoDB.Bson;

namespace MongoDB.Driver
{
    public class MongoDatabase
    {
        private readonly IMongoDatabase database;

        public MongoDatabase(IMongoDatabase database)
        {
            this.database = database;
        }

        /// <summary>
        /// Opens the database named in the connection string ("admin" when it names none).
        /// </summary>
        public static MongoDatabase Create(string connectionString)
        {
            var url = new MongoUrl(connectionString);
            return new MongoDatabase(new MongoClient(url).GetDatabase(url.DatabaseName ?? "admin"));
        }

        public string Name
        {
            get { return database.DatabaseNamespace.DatabaseName; }
        }

        /// <summary>
        /// Runs a command on this database and returns the server's reply.
        /// </summary>
        public BsonDocument RunCommand(BsonDocument command)
        {
            return database.RunCommand<BsonDocument>(command);
        }

        /// <summary>
        /// Runs a command on the admin database of the same server.
        /// </summary>
        public BsonDocument RunAdminCommand(BsonDocument command)
        {
            return database.Client.GetDatabase("admin").RunCommand<BsonDocument>(command);
        }

        /// <summary>
        /// Runs JavaScript on the server with the eval command and returns the reply ("ok", and
        /// "retval" on success). Servers from 4.2 on no longer have eval and answer with an error.
        /// </summary>
        public BsonValue Eval(EvalArgs args)
        {
            var command = new BsonDocument { { "eval", new BsonJavaScript(args.Code) }, { "nolock", !args.Lock } };
            try
            {
                return RunCommand(command);
            }
            catch (MongoCommandException e)
            {
                return e.Result;
            }
        }
    }
}
