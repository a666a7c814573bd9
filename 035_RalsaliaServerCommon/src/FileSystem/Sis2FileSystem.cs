using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Driver;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;

namespace Ralsalia.Server.Common.FileSystem
{
    /// <summary>
    /// The second-generation single-instance store (SIS2): entries kept in the Mongo database the
    /// "mongoDBConnectionString" setting names (scrambled), one document each in its "sis2"
    /// collection, keyed by the entry's signature and kind (data or meta data). While the replica
    /// set is not initialized the setting names no database, and the store holds nothing. Entries
    /// are written only while "sis2EnableWrites" is set; an entry is written once.
    /// </summary>
    public class Sis2FileSystem : IBatchFileSystem
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(Sis2FileSystem));

        private const string CollectionName = "sis2";
        private const string DataField = "data";

        private readonly object connectionLock = new object();
        private readonly string scrambledConnectionString;
        private IMongoCollection<BsonDocument> collection;
        private bool connected;

        public Sis2FileSystem()
        {
        }

        /// <summary>
        /// The store of the given scrambled connection string rather than the configured one (the
        /// SIS2 tools name the store they look into).
        /// </summary>
        public Sis2FileSystem(string scrambledConnectionString)
        {
            this.scrambledConnectionString = scrambledConnectionString;
        }

        private static string Key(FileProperties properties)
        {
            return properties.signature + "-" + (int)properties.type;
        }

        /// <summary>
        /// The collection of the configured database; null when none is configured.
        /// </summary>
        private IMongoCollection<BsonDocument> Collection
        {
            get
            {
                lock (connectionLock)
                {
                    if (!connected)
                    {
                        connected = true;
                        string scrambled = scrambledConnectionString ?? ConfigEnvironment.GetConfigString(ConfigParameter.MongoScrambledConnectionString, null);
                        string connectionString = scrambled == null ? null : new Scrambler().Descramble(scrambled);
                        if (connectionString == null || !connectionString.StartsWith("mongodb://"))
                        {
                            logger.Info("No SIS2 database is configured, SIS2 holds nothing");
                            collection = null;
                        }
                        else
                        {
                            var url = new MongoUrl(connectionString);
                            collection = new MongoClient(url).GetDatabase(url.DatabaseName ?? "miragedb").GetCollection<BsonDocument>(CollectionName);
                        }
                    }
                    return collection;
                }
            }
        }

        private IDictionary<string, byte[]> Find(IEnumerable<FileProperties> files, bool withData)
        {
            var result = new Dictionary<string, byte[]>();
            IMongoCollection<BsonDocument> entries = Collection;
            List<string> keys = files.Select(Key).Distinct().ToList();
            if (entries == null || keys.Count == 0)
            {
                return result;
            }
            IFindFluent<BsonDocument, BsonDocument> found = entries.Find(Builders<BsonDocument>.Filter.In("_id", keys));
            if (!withData)
            {
                found = found.Project(Builders<BsonDocument>.Projection.Include("_id"));
            }
            foreach (BsonDocument document in found.ToList())
            {
                result[document["_id"].AsString] = withData ? document[DataField].AsByteArray : null;
            }
            return result;
        }

        public IList<FileProperties> BatchExists(IList<FileProperties> fileProperties)
        {
            IDictionary<string, byte[]> found = Find(fileProperties, false);
            return fileProperties.Where(p => found.ContainsKey(Key(p))).ToList();
        }

        public void BatchExistsAsync(ExistFileObject files)
        {
            ThreadUtils.QueueWorkItem(() =>
            {
                IDictionary<string, byte[]> found = Find(files.data, false);
                var results = new Dictionary<FileProperties, bool>();
                foreach (FileProperties properties in files.data)
                {
                    results[properties] = found.ContainsKey(Key(properties));
                }
                files.OnComplete(results);
            });
        }

        /// <summary>
        /// The files written; those the store already held count as written.
        /// </summary>
        public IList<FileProperties> BatchWrite(IDictionary<FileProperties, byte[]> files)
        {
            IMongoCollection<BsonDocument> entries = Collection;
            if (entries == null || files.Count == 0 || !ConfigEnvironment.GetConfigBool(ConfigParameter.Sis2EnableWrites, true))
            {
                return new List<FileProperties>();
            }
            var updates = files.Select(file => (WriteModel<BsonDocument>)new UpdateOneModel<BsonDocument>(
                Builders<BsonDocument>.Filter.Eq("_id", Key(file.Key)),
                Builders<BsonDocument>.Update.SetOnInsert(DataField, new BsonBinaryData(file.Value))) { IsUpsert = true }).ToList();
            entries.BulkWrite(updates, new BulkWriteOptions { IsOrdered = false });
            return files.Keys.ToList();
        }

        public void BatchWriteAsync(WriteFileObject files)
        {
            ThreadUtils.QueueWorkItem(() =>
            {
                var written = new HashSet<FileProperties>(BatchWrite(files.data));
                files.OnComplete(files.data.Keys.ToDictionary(key => key, key => written.Contains(key)));
            });
        }

        public IDictionary<FileProperties, byte[]> BatchRead(IList<FileProperties> files)
        {
            IDictionary<string, byte[]> found = Find(files, true);
            var result = new Dictionary<FileProperties, byte[]>();
            foreach (FileProperties properties in files)
            {
                byte[] data;
                if (found.TryGetValue(Key(properties), out data))
                {
                    result[properties] = data;
                }
            }
            return result;
        }

        public void BatchReadAsync(ReadFileObject files)
        {
            ThreadUtils.QueueWorkItem(() =>
            {
                IDictionary<FileProperties, byte[]> read = BatchRead(files.data);
                files.OnComplete(files.data.Distinct().ToDictionary(key => key, key =>
                {
                    byte[] data;
                    return read.TryGetValue(key, out data) ? data : null;
                }));
            });
        }

        /// <summary>
        /// Each batch is written as it comes, so there is nothing held to write.
        /// </summary>
        public void Flush()
        {
        }

        /// <summary>
        /// Takes the database the configuration names now.
        /// </summary>
        public void RefreshConnection()
        {
            lock (connectionLock)
            {
                connected = false;
            }
        }
    }
}
