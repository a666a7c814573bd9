using Ralsalia.Server.Common.Logging;

namespace Ralsalia.Server.Common.Environments
{
    /// <summary>
    /// Environment that exposes methods for logging actions.
    /// </summary>
    public interface ILoggingEnvironment
    {
        /// <summary>
        /// Exposes an IBasicEventLogger, not the IEventLogger of IDatabaseEnvironment.
        /// </summary>
        IBasicEventLogger WinEventLogger { get; }
    }
}
