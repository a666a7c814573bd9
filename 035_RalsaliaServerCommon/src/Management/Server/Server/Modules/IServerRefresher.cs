/*
 * Contract for refreshing the management server and broadcasting a refresh message.
 */
namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    public interface IServerRefresher
    {
        void RefreshManagementServer();

        void BroadcastRefreshMessage();
    }
}
