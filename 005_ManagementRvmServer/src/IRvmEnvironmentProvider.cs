/*
 * Groups storage, paging, common storage operations, simple validations and API logic behind one
 * interface, so one implementation can supply all five to RvmEnvironment.
 */
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Management.Server.Server.Modules;

namespace Management.RvmServer
{
    public interface IRvmEnvironmentProvider
    {
       IStorage Storage { get; }
        IPagingStorageOperations PagingStorageOperations { get; }
        ICommonStorageOperations CommonStorageOperations { get; }

        ISimpleValidations SimpleValidations { get; }

        IRvmApiLogic RvmApiLogic { get; }
    }
}
