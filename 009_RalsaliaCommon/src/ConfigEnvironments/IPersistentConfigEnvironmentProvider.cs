/*
 * Configuration provider that can also store single values and persist the whole configuration.
 */
namespace Ralsalia.Common.ConfigEnvironments
{
    public interface IPersistentConfigEnvironmentProvider : IConfigEnvironmentProvider
    {
        void StoreConfigString(string key, string value);
        void StoreConfiguration();
    }
}
