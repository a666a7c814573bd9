/*
 * Callback type for send events; it takes no arguments and returns nothing.
 */
namespace Ralsalia.Net.Transport
{
    public delegate void RpcSendEventCallback();
}
