/*
 * Lets a caller choose, and later swap, the provider of the inherited environment. The base field
 * initializer has already created that environment by the time this constructor body runs.
 */
namespace Ralsalia.Common.ConfigEnvironments
{
    public class TrackingConfigEnvironmentSupplier : ContextlessConfigEnvironmentSupplier
    {
        public TrackingConfigEnvironmentSupplier(IConfigEnvironmentProvider provider)
        {
            SetProvider(provider);
        }

        public void SetProvider(IConfigEnvironmentProvider newProvider)
        {
            configEnvironment.SetProvider(newProvider);
        }
    }
}
