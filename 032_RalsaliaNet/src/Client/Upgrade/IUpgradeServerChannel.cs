/*
 * Adds Disconnect and ReadNextMessage to the upgrade server message set.
 */
namespace Ralsalia.Net.Client.Upgrade
{
    public interface IUpgradeServerChannel : IUpgradeServer
    {
        void Disconnect();

        void ReadNextMessage();
    }
}
