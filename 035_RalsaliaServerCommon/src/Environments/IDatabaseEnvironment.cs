using Ralsalia.Server.Common.Logging;

namespace Ralsalia.Server.Common.Environments
{
    /// <summary>
    /// Server environment that is enabled for database access.
    /// </summary>
    public interface IDatabaseEnvironment : IPureDatabaseEnvironment
    {
        /// <summary>
        /// Adds only the event logger on top of the pure database environment.
        /// </summary>
        IEventLogger EventLogger { get; }
    }
}
