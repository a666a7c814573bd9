using NHibernate;
using NHibernate.Cfg;
using NHibernate.Dialect;
using NHibernate.Driver;
using NHibernate.Tool.hbm2ddl;
using Ralsalia.Server.Common.Database;

namespace Ralsalia.Server.Common.Tests
{
    /// <summary>
    /// Mono's own SQLite provider, loaded by name as NHibernate loads its drivers.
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
    }

    /// <summary>
    /// An in-memory SQLite session over the mappings the server ships, holding the given rows
    /// (their native ids count from 1 in the order given).
    /// </summary>
    public static class QueryTestDatabase
    {
        private static readonly object initLock = new object();
        private static ISessionFactory factory;
        private static Configuration configuration;

        public static ISession Open(params object[] rows)
        {
            lock (initLock)
            {
                if (factory == null)
                {
                    Init();
                }
            }
            ISession session = factory.OpenSession();
            new SchemaExport(configuration).Execute(false, true, false, session.Connection, null);
            foreach (var row in rows)
            {
                session.Save(row);
            }
            session.Flush();
            session.Clear();
            return session;
        }

        private static void Init()
        {
            configuration = new Configuration();
            configuration.DataBaseIntegration(db =>
            {
                db.Dialect<SQLiteDialect>();
                db.Driver<MonoSqliteDriver>();
                db.ConnectionString = "Data Source=:memory:";
                db.ConnectionReleaseMode = ConnectionReleaseMode.OnClose;
            });
            configuration.AddAssembly(typeof(ServerStorage).Assembly);
            factory = configuration.BuildSessionFactory();
        }
    }
}
