/*
 * Publishes an ILocalServer on a network environment. Republish and ShouldRepublish return bool,
 * and IsPublished exposes the current state.
 */
using Ralsalia.Net;

namespace Ralsalia.Server.Common.Server
{
    public interface IServerPublisher
    {
        bool Republish(ILocalServer server, INetEnvironment netEnvironment);
        void Unpublish();
        bool ShouldRepublish();
        void Shutdown();

        bool IsPublished { get; }
    }
}
