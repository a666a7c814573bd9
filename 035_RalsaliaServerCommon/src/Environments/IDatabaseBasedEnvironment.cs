using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Filter;
using Ralsalia.Server.Common.Logging;
using Ralsalia.Server.Common.MessageQueue;

namespace Ralsalia.Server.Common.Environments
{
    /// <summary>
    /// Server environment that allows for database access.
    /// </summary>
    public interface IDatabaseBasedEnvironment : IDatabaseEnvironment
    {
        /// <summary>
        /// Takes no arguments and returns nothing; the volumes become reachable through the two
        /// volume properties below.
        /// </summary>
        void LoadVolumes();

        /// <summary>
        /// Default volume Metadata and Data volumes can be merged or point to the same volume in the future.
        /// </summary>
        Volume DefaultVolume { get; }

        /// <summary>
        /// A separate volume from DefaultVolume, used for service files.
        /// </summary>
        Volume ServiceFilesVolume { get; }

        IMessageEnqueuer CreateMessageEnqueuer();
    }
}
