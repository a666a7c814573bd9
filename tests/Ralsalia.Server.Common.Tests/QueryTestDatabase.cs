using NHibernate;
using NHibernate.Cfg;
using NHibernate.Dialect;
using NHibernate.Driver;
using NHibernate.Mapping.ByCode;
using NHibernate.Tool.hbm2ddl;

namespace Ralsalia.Server.Common.Tests
{
    /// <summary>
    /// A table row with the property names the device (container) query filters search in.
    /// </summary>
    public class DeviceRow
    {
        public virtual long id { get; set; }
        public virtual string machineName { get; set; }
        public virtual int state { get; set; }
        public virtual long attributes { get; set; }
        public virtual bool proxy { get; set; }
        public virtual bool proxyPause { get; set; }
        public virtual int majorVersion { get; set; }
        public virtual int minorVersion { get; set; }
        public virtual int osVersion { get; set; }
        public virtual long uploadTotalByteCount { get; set; }
    }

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
    /// An in-memory SQLite session holding the given device rows.
    /// </summary>
    public static class QueryTestDatabase
    {
        private static readonly object initLock = new object();
        private static ISessionFactory factory;
        private static Configuration configuration;

        public static ISession Open(params DeviceRow[] rows)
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
            var mapper = new ModelMapper();
            mapper.Class<DeviceRow>(c =>
            {
                c.Id(r => r.id, m => m.Generator(Generators.Assigned));
                c.Property(r => r.machineName);
                c.Property(r => r.state);
                c.Property(r => r.attributes);
                c.Property(r => r.proxy);
                c.Property(r => r.proxyPause);
                c.Property(r => r.majorVersion);
                c.Property(r => r.minorVersion);
                c.Property(r => r.osVersion);
                c.Property(r => r.uploadTotalByteCount);
            });
            configuration.AddMapping(mapper.CompileMappingForAllExplicitlyAddedEntities());
            factory = configuration.BuildSessionFactory();
        }
    }
}
