using System;
using System.Collections.Generic;
using System.IO;
using Management.RvmServer;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Dialect;
using NHibernate.Driver;
using NHibernate.Engine;
using NHibernate.Tool.hbm2ddl;
using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Web;
using Ralsalia.Management.Common;
using Ralsalia.Management.Server;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Logging;
using Ralsalia.Server.Common.Management.Server.Server;

namespace Management.RvmServer.Tests
{
    /// <summary>
    /// The RVM logic as the management server's loader (029) joins it: its common environment over
    /// the database under ManagementEnvironmentProvider and RealRvmEnvironmentProvider, with the
    /// shipped mappings on a SQLite file of its own and the restriction-count view made as the
    /// server's database scripts make it.
    /// </summary>
    public class RvmDatabase : IDisposable
    {
        /// <summary>
        /// Mono's own SQLite provider, loaded by name as NHibernate loads its drivers; it runs the
        /// several queries of one multi-criteria in one command.
        /// </summary>
        public class SqliteDriver : ReflectionBasedDriver
        {
            public SqliteDriver()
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

        private class FactoryProvider : ISessionFactoryProvider
        {
            public ISessionFactory Factory;

            public ISessionFactory GetSessionFactory()
            {
                return Factory;
            }
        }

        private readonly string file = Path.GetTempFileName();
        public readonly ICommonStorageOperations Operations;
        public readonly IStorage Storage;

        public RvmDatabase()
        {
            var configuration = new Configuration();
            configuration.DataBaseIntegration(db =>
            {
                db.Dialect<SQLiteDialect>();
                db.Driver<SqliteDriver>();
                db.ConnectionString = "Data Source=" + file;
            });
            configuration.AddAssembly(typeof(ServerStorage).Assembly);
            var provider = new FactoryProvider { Factory = configuration.BuildSessionFactory() };
            using (ISession session = provider.Factory.OpenSession())
            {
                new SchemaExport(configuration).Execute(false, true, false, session.Connection, null);
                session.CreateSQLQuery("CREATE VIEW RvmRestrictionWithEntitlementCount AS SELECT r.*, "
                    + "(SELECT COUNT(*) FROM RvmEntitlement e WHERE e.RestrictionId = r.ID) AS EntitlementCount, "
                    + "(SELECT COUNT(*) FROM RvmInstance i WHERE i.RestrictionId = r.ID) AS InstanceCount FROM RvmRestriction r").ExecuteUpdate();
            }
            Storage = new ServerStorage(new BasicEventLogger(EventSource.Server, "test"), provider, new ServerStorage.DeadlockRetryChecker());
            var environment = new ManagementServiceCommonEnvironment(new DatabaseOnlyEnvironment(Storage), null, null, 1, null);
            Operations = environment.CommonStorageOperations;
            ManagementEnvironment.SetProvider(new ManagementEnvironmentProvider(environment, null));
            RvmEnvironment.SetProvider(new RealRvmEnvironmentProvider(environment));
        }

        public void Dispose()
        {
            File.Delete(file);
        }

        public T Stored<T>(T entity)
        {
            Storage.RunUpdate(s => s.Save(entity));
            return entity;
        }

        public ActiveDirectoryEntity User(string username)
        {
            return Stored(new ActiveDirectoryEntity { Name = username, Username = username, Sid = "S-1-5-21-" + username, DomainName = "DOM" });
        }

        public RvmSourceVm SourceVm(string name)
        {
            return Storage.RunUpdate(s => Operations.AddRvmSourceVm(s, new RvmSourceVm { Name = name, Url = "http://vms/" + name }));
        }

        public RvmRestriction Restriction(string name, int cacheLifetime)
        {
            return Storage.RunUpdate(s => Operations.AddRvmRestriction(s, new RvmRestriction
                {
                    Name = name, ExpirationDate = DateTime.UtcNow.AddDays(30), ActivationDate = DateTime.UtcNow,
                    CacheLifetime = cacheLifetime, ExpirationMessage = "expired", AllowMultipleInstances = true
                }));
        }

        /// <summary>
        /// An instance of joe's entitlement to a source VM, registered as his client registers it,
        /// then put in the given mode as a client's status report puts it.
        /// </summary>
        public RvmInstance Registered(RvmInstanceState mode)
        {
            IRvmApiLogic logic = RvmEnvironment.RvmApiLogic;
            RvmEntitlement entitlement = logic.CreateEntitlement(new List<ActiveDirectoryEntity> { User("joe") }, SourceVm("win10").Guid, Restriction("standard", 7).Guid,
                                                                 null, null, null, new DomainInfo(), "desks", null, null, null, false, true, 0, 0);
            Guid instanceId = Guid.NewGuid();
            logic.RegisterInstance("DOM\\joe", entitlement.Guid, instanceId);
            return Reported(instanceId, mode);
        }

        public RvmInstance Reported(Guid instanceId, RvmInstanceState mode)
        {
            Storage.RunUpdate(s => Operations.ClientUpdateInstanceStatus(s, instanceId, new RvmInstanceStatus { Mode = mode }));
            return Storage.RunQuery(s => Operations.GetInstance(s, instanceId));
        }
    }
}
