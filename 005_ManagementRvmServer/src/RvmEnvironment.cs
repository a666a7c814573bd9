/*
 * Gives static, process-wide access to storage, validation and API logic services by forwarding
 * each property read to one provider registered through SetProvider.
 */
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Management.Server.Server.Modules;

namespace Management.RvmServer
{
    public class RvmEnvironment
    {
        /// <summary>
        /// SetProvider must run before any property is read; otherwise every getter dereferences
        /// null.
        /// </summary>
        static IRvmEnvironmentProvider Provider;

        /// <summary>
        /// Replaces the provider for all callers, so later reads go to the new one.
        /// </summary>
        public static void SetProvider(IRvmEnvironmentProvider p)
        {
            Provider = p;
        }

        public static IStorage Storage
        {
            get { return Provider.Storage; }
        }

        public static IPagingStorageOperations PagingStorageOperations
        {
            get { return Provider.PagingStorageOperations; }
        }

        public static ICommonStorageOperations CommonStorageOperations
        {
            get { return Provider.CommonStorageOperations; }
        }

        public static ISimpleValidations SimpleValidations
        {
            get { return Provider.SimpleValidations; }
        }

        public static IRvmApiLogic RvmApiLogic
        {
            get { return Provider.RvmApiLogic; }
        }

    }
}
