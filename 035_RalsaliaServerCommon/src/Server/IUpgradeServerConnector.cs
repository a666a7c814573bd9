/*
 * Connection state for upgrade clients: a callback channel plus settable container id, Bios,
 * hardware id and unique id strings. ILocalServer's installer handlers receive this type.
 */
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Net.Client.Upgrade;

namespace Ralsalia.Server.Common.Server
{
    public interface IUpgradeServerConnector
    {
        IUpgradeAgentChannel Callback { get; }
        
        ContainerId ContainerId { get; set; }
        string Bios { get; set; }
        string HardwareId { get; set; }
        string UniqueId { get; set; }
    }
}
