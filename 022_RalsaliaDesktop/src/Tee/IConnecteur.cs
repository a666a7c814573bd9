/*
 * Connection scheduling contract that queues a connect with or without supplied credentials,
 * retries after a delay in milliseconds, and reacts to a reconnect timer.
 */
using System.Net.Sockets;
using Ralsalia.Common;
using Ralsalia.Desktop.Service;
using Microsoft.Win32;

namespace Ralsalia.Desktop.Tee
{
    public interface IConnecteur
    {
        void EnqueueConnect();
        void EnqueueExternalConnect(string username, string password);
        void ReconnectAfterInterval(int intervalMs);
        void OnTimerReconnect();
    }
}
