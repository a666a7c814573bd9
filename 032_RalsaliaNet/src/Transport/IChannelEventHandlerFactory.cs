/*
 * Supplies channel event handlers through GetHandler, which takes no arguments.
 */
namespace Ralsalia.Net.Transport
{
    public interface IChannelEventHandlerFactory
    {
        IChannelEventHandler GetHandler();
    }
}
