/*
 * Gives RVM server code one place to reach the shared storage, paging and common storage
 * operations and the simple validations, plus an RVM API logic object. The four shared services
 * are copied once from the server common environment passed to the constructor and stay fixed for
 * the provider's lifetime, while the logic object is created on its first read.
 */
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Management.Server.Server.Modules;

namespace Management.RvmServer
{
    public class RealRvmEnvironmentProvider : IRvmEnvironmentProvider
    {
        private readonly IStorage storage;
        private readonly IPagingStorageOperations pagingStorageOperations;
        private readonly ICommonStorageOperations commonStorageOperations;
        private readonly ISimpleValidations simpleValidations;

        private IRvmApiLogic rvmApiLogic;

        /// <summary>
        /// Reads each service once into a readonly field, so a later change to the environment's
        /// properties is not seen here.
        /// </summary>
        public RealRvmEnvironmentProvider(
            IServerCommonEnvironment serverCommonEnvironment
            )
        {
            storage = serverCommonEnvironment.Storage;
            pagingStorageOperations = serverCommonEnvironment.PagingStorageOperations;
            commonStorageOperations = serverCommonEnvironment.CommonStorageOperations;
            simpleValidations = serverCommonEnvironment.SimpleValidations;
        }

        public IStorage Storage
        {
            get { return storage; }
        }

        public IPagingStorageOperations PagingStorageOperations
        {
            get { return pagingStorageOperations; }
        }

        public ICommonStorageOperations CommonStorageOperations
        {
            get { return commonStorageOperations; }
        }

        public ISimpleValidations SimpleValidations
        {
            get { return simpleValidations; }
        }

        #region GetBussinesLogic

        public IRvmApiLogic RvmApiLogic
        {
            // Builds RvmApiLogic on the first read and stores it, so later reads reuse the same
            // object.
            get { return rvmApiLogic ?? (rvmApiLogic = new RvmApiLogic()); }
        }

        #endregion
    }
}
