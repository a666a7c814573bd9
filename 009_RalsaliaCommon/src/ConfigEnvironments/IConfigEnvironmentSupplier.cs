/*
 * Exposes an IConfigEnvironment instance to code that needs configuration access.
 */
namespace Ralsalia.Common.ConfigEnvironments
{
    public interface IConfigEnvironmentSupplier
    {
        IConfigEnvironment ConfigEnvironment { get; }
    }
}
