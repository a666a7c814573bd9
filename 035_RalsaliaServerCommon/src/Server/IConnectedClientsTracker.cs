/*
 * Tracks connected clients, each an IServerConnector, keyed by ContainerId. Bulk access goes
 * through callbacks, either a read-only collection of pairs or an exclusive, changeable
 * dictionary. Other calls look up, remove, replace and mark cleanup for individual devices.
 */
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Server
{
    public interface IConnectedClientsTracker
    {
        T DoReadOnlyOperationOnConnectedClients<T>(System.Func<ICollection<KeyValuePair<ContainerId, IServerConnector>>, T> action);
        /// <summary>
        /// Unlike the read-only variant, the callback gets an IDictionary it can change; its result
        /// is returned to the caller.
        /// </summary>
        T DoExclusiveOperationOnConnectedClients<T>(System.Func<IDictionary<ContainerId, IServerConnector>, T> action);

        int ConnectedClientsCount { get; }
        IServerConnector GetConnectedClient(ContainerId deviceId);
        void RemoveByReference(IServerConnector context, OnRemove onRemove);
        IServerConnector RemoveById(ContainerId deviceId, OnRemove onRemove);
        /// <summary>
        /// The bool result comes with the earlier connector through the out parameter.
        /// </summary>
        bool SetIfDifferentFromPrevious(IServerConnector context, out IServerConnector previous);
        void MarkClientCleanupStarted(ContainerId deviceId);
        void MarkClientCleanupEnded(ContainerId deviceId);
        bool IsClientDuringCleanup(ContainerId deviceId);
    }
}
