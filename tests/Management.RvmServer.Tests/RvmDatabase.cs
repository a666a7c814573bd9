using System;
using System.Collections.Generic;
using Management.RvmServer;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Web;
using Ralsalia.Management.Common;
using Ralsalia.Management.Server;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Management.Server.Server;
using Ralsalia.Server.Common.Tests;

namespace Management.RvmServer.Tests
{
    /// <summary>
    /// The RVM logic as the management server's loader (029) joins it: its common environment over
    /// the database under ManagementEnvironmentProvider and RealRvmEnvironmentProvider, the
    /// database on SQLite with the restriction-count view made as the server's database scripts
    /// make it.
    /// </summary>
    public class RvmDatabase : IDisposable
    {
        private readonly SqliteDatabase database = new SqliteDatabase();
        public readonly ICommonStorageOperations Operations;
        public readonly IStorage Storage;

        public RvmDatabase()
        {
            Storage = database.Storage;
            Storage.RunUpdate(s => s.CreateSQLQuery("CREATE VIEW RvmRestrictionWithEntitlementCount AS SELECT r.*, "
                + "(SELECT COUNT(*) FROM RvmEntitlement e WHERE e.RestrictionId = r.ID) AS EntitlementCount, "
                + "(SELECT COUNT(*) FROM RvmInstance i WHERE i.RestrictionId = r.ID) AS InstanceCount FROM RvmRestriction r").ExecuteUpdate());
            var environment = new ManagementServiceCommonEnvironment(database.Environment, null, null, 1, null);
            Operations = environment.CommonStorageOperations;
            ManagementEnvironment.SetProvider(new ManagementEnvironmentProvider(environment, null));
            RvmEnvironment.SetProvider(new RealRvmEnvironmentProvider(environment));
        }

        public void Dispose()
        {
            database.Dispose();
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
