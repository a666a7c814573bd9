/*
 * Adds the store operations to CustomizableConfigProvider without touching disk. StoreConfigString
 * is the same as SetConfigString, so stored values last only as long as the instance.
 */
namespace Ralsalia.Common.ConfigEnvironments
{
    using Ralsalia.Common.Logger;

    public class CustomizableNonPersistentConfigProvider : CustomizableConfigProvider, IPersistentConfigEnvironmentProvider
    {
        public void StoreConfigString(string key, string value)
        {
            SetConfigString(key, value);
        }

        public void StoreConfiguration()
        {
            // No-op, store operation is transient by default (runtimeValues)
        }
    }
}
