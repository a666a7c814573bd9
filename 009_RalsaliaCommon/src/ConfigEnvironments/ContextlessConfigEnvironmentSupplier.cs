/*
 * Supplies one ContextBasedConfigEnvironment per instance, created at construction and exposed
 * unchanged. Derived classes reach it through the protected field to configure it.
 */
namespace Ralsalia.Common.ConfigEnvironments
{
    public class ContextlessConfigEnvironmentSupplier : IConfigEnvironmentSupplier
    {
        protected readonly IConfigEnvironment configEnvironment = new ContextBasedConfigEnvironment();

        public IConfigEnvironment ConfigEnvironment
        {
            get
            {
                return configEnvironment;
            }
        }
    }
}
