using System.IO;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Dialect;
using NHibernate.Driver;
using NHibernate.Engine;
using NHibernate.Tool.hbm2ddl;
using Ralsalia.Common.Events;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Logging;

namespace Ralsalia.Server.Common.Tests
{
    /// <summary>
    /// Mono's own SQLite provider, loaded by name as NHibernate loads its drivers; it runs the
    /// several queries of one multi-criteria in one command.
    /// </summary>
    public class MonoSqliteDriver : ReflectionBasedDriver
    {
        public MonoSqliteDriver()
            : base("Mono.Data.Sqlite", "Mono.Data.Sqlite, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756",
                "Mono.Data.Sqlite.SqliteConnection", "Mono.Data.Sqlite.SqliteCommand")
        {
        }

        public override bool UseNamedPrefixInSql => true;
        public override bool UseNamedPrefixInParameter => true;
        public override string NamedPrefix => "@";
        public override bool SupportsMultipleOpenReaders => false;
        public override bool SupportsMultipleQueries => true;

        public override IResultSetsCommand GetResultSetsCommand(ISessionImplementor session)
        {
            return new BasicResultSetsCommand(session);
        }
    }

    /// <summary>
    /// The server's database in place of SQL Server: the tables of the mappings the server ships
    /// and the view its database scripts make, on a temporary SQLite file, and the server's storage
    /// over it.
    /// </summary>
    public sealed class SqliteDatabase : System.IDisposable
    {
        private class FactoryProvider : ISessionFactoryProvider
        {
            public ISessionFactory Factory;

            public ISessionFactory GetSessionFactory()
            {
                return Factory;
            }
        }

        private readonly string file = Path.GetTempFileName();
        public readonly ServerStorage Storage;
        public readonly DatabaseOnlyEnvironment Environment;

        /// <summary>
        /// A timeout (seconds) makes a connection give up that long after it found the file locked.
        /// </summary>
        public SqliteDatabase(EventSource source = EventSource.Server, int timeout = 0)
        {
            Configuration configuration = Configure("Data Source=" + file);
            if (timeout > 0)
            {
                configuration.SetProperty(NHibernate.Cfg.Environment.CommandTimeout, timeout.ToString());
            }
            var provider = new FactoryProvider { Factory = configuration.BuildSessionFactory() };
            using (ISession session = provider.Factory.OpenSession())
            {
                CreateTables(configuration, session);
            }
            Storage = new ServerStorage(new BasicEventLogger(source, "test"), provider, new ServerStorage.DeadlockRetryChecker());
            Environment = new DatabaseOnlyEnvironment(Storage);
        }

        public void Dispose()
        {
            File.Delete(file);
        }

        public static Configuration Configure(string connectionString)
        {
            var configuration = new Configuration();
            configuration.DataBaseIntegration(db =>
            {
                db.Dialect<SQLiteDialect>();
                db.Driver<MonoSqliteDriver>();
                db.ConnectionString = connectionString;
            });
            configuration.AddAssembly(typeof(ServerStorage).Assembly);
            return configuration;
        }

        public static void CreateTables(Configuration configuration, ISession session)
        {
            new SchemaExport(configuration).Execute(false, true, false, session.Connection, null);
            // The database view the volume lists read, as the server's database scripts make it.
            session.CreateSQLQuery("CREATE VIEW VolumeWithCvdCount AS SELECT v.ID, v.Name, v.Description, v.Path, v.Capacity, v.FreeSpace, "
                + "IFNULL(s.CvdsCount, 0) AS CvdsCount, IFNULL(s.Files, 0) AS FilesCount, 0 AS VolumeType, v.State, v.UserState FROM Volume v "
                + "LEFT OUTER JOIN (SELECT VolumeId, COUNT(*) AS CvdsCount, SUM(PvdFileCount) AS Files FROM Pvd "
                + "WHERE VolumeId IS NOT NULL AND PendingRemoval = 0 GROUP BY VolumeId) s ON v.ID = s.VolumeId").ExecuteUpdate();
        }
    }
}
