/*
 * Extends IGuidProvider with a settable Active flag.
 */
namespace Ralsalia.Server.Common.Registration
{
    public interface IServerNodeGuidProvider : IGuidProvider
    {
        bool Active { get; set; }
    }
}
