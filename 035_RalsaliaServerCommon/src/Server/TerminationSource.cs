/*
 * Why a client connection ended; DisconnectClient on both ILocalServer and IServerConnector takes
 * this value.
 */
namespace Ralsalia.Server.Common.Server
{
    public enum TerminationSource
    {
        Network,
        Suspend,
        ConcurrentAction,
        CancelByUser
    }
}
