/*
 * Tracks which server connector currently serves each connected device, keyed by container id,
 * plus a separate set of devices whose request cleanup is in progress. Every mutation of the
 * connection map runs under the map's write lock, so each lookup-then-change happens atomically.
 * Callers can run their own multi-step reads or changes under the same lock through the two Do
 * methods. Removal can be by id, or only when the stored connector is the very instance given, so
 * cleanup of a stale connection cannot evict a newer one for the same device.
 */
namespace Ralsalia.Server.Server
{
    using System;
    using System.Collections.Generic;

    using Ralsalia.Common.DataStructures;
    using Ralsalia.Common.Logger;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Server.Common.Server;

    public sealed class ConnectedClientsTracker : IConnectedClientsTracker
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ConnectedClientsTracker));

        /// <summary>
        /// Device id to current connector; the methods below enter this dictionary's reader/writer
        /// lock explicitly around compound steps.
        /// </summary>
        private readonly ReadWriteSyncDictionary<ContainerId, IServerConnector> connectedClients;

        /// <summary>
        /// Independent of connectedClients and not covered by its lock.
        /// </summary>
        private readonly SyncSet<ContainerId> clientsDuringCleanup;

        public ConnectedClientsTracker()
        {
            connectedClients = new ReadWriteSyncDictionary<ContainerId, IServerConnector>(nameof(connectedClients), 5000u);
            clientsDuringCleanup = new SyncSet<ContainerId>(nameof(clientsDuringCleanup), 5000u);
        }

        /// <summary>
        /// The action receives the dictionary itself while the read lock is held; anything it
        /// returns that still refers to the collection is unguarded once the lock is released.
        /// </summary>
        public T DoReadOnlyOperationOnConnectedClients<T>(Func<ICollection<KeyValuePair<ContainerId, IServerConnector>>, T> action)
        {
            connectedClients.EnterReadLock();
            try
            {
                return action(connectedClients);
            }
            finally
            {
                connectedClients.ExitReadLock();
            }
        }

        /// <summary>
        /// Same pattern under the write lock, so the action may change the map.
        /// </summary>
        public T DoExclusiveOperationOnConnectedClients<T>(Func<IDictionary<ContainerId, IServerConnector>, T> action)
        {
            connectedClients.EnterWriteLock();
            try
            {
                return action(connectedClients);
            }
            finally
            {
                connectedClients.ExitWriteLock();
            }
        }

        public int ConnectedClientsCount => connectedClients.Count;

        /// <summary>
        /// Single lookup without the explicit lock; returns null when the device is not connected.
        /// </summary>
        public IServerConnector GetConnectedClient(ContainerId deviceId)
        {
            if (connectedClients.TryGetValue(deviceId, out var connectionContext))
            {
                return connectionContext;
            }

            return null;
        }

        public void RemoveByReference(IServerConnector context, OnRemove onRemove)
        {
            // NOTE: Using locks to prevent race condition where the cleaner gets a copy of the existing connection, does not find any pending requests and
            // then gets blocked by the reconnect function, which creates a new connection before the cleaner tries to remove it.
            // The reconnect function updates the dictionary, re-mapping the connector with the new connection and the cleaner ends up removing this connection
            // this connection will be lost forever in terms of being able to remove it from the dictionary.
            connectedClients.EnterWriteLock();
            try
            {
                // Reference equality means a connector that a reconnect has put in place for the
                // same device stays put, and onRemove receives false.
                if (connectedClients.TryGetValue(context.DeviceId, out var trackedContext) && ReferenceEquals(trackedContext, context))
                {
                    connectedClients.Remove(context.DeviceId);
                    // The callback runs while the write lock is still held.
                    onRemove(context.DeviceId, true);
                }
                else
                {
                    onRemove(context.DeviceId, false);
                }
            }
            finally
            {
                connectedClients.ExitWriteLock();
            }
        }

        /// <summary>
        /// Returns false only when this exact instance is already registered. Otherwise it stores
        /// the connector and returns true, with previous set to the displaced connector, or null if
        /// the device was absent.
        /// </summary>
        public bool SetIfDifferentFromPrevious(IServerConnector context, out IServerConnector previous)
        {
            previous = null;
            connectedClients.EnterWriteLock();
            try
            {
                if (connectedClients.TryGetValue(context.DeviceId, out var val))
                {
                    if (ReferenceEquals(val, context))
                    {
                        return false;
                    }

                    previous = val;
                }

                connectedClients[context.DeviceId] = context;
                return true;
            }
            finally
            {
                connectedClients.ExitWriteLock();
            }
        }

        /// <summary>
        /// Removes whatever connector the id maps to, reports the outcome through onRemove under
        /// the write lock, and returns the removed connector or null.
        /// </summary>
        public IServerConnector RemoveById(ContainerId deviceId, OnRemove onRemove)
        {
            connectedClients.EnterWriteLock();
            try
            {
                if (connectedClients.TryGetValue(deviceId, out var context))
                {
                    connectedClients.Remove(deviceId);
                    onRemove(deviceId, true);
                    return context;
                }

                onRemove(deviceId, false);
                return null;
            }
            finally
            {
                connectedClients.ExitWriteLock();
            }
        }

        public void MarkClientCleanupStarted(ContainerId deviceId)
        {
            // A null id is ignored here, so nothing is added for it.
            if (deviceId != null)
            {
                logger.TraceFormat("Device {0} is starting request cleanup", deviceId);
                clientsDuringCleanup.Add(deviceId);
            }
        }

        public void MarkClientCleanupEnded(ContainerId deviceId)
        {
            logger.TraceFormat("Device {0} has finished request cleanup", deviceId);

            clientsDuringCleanup.Remove(deviceId);
        }

        public bool IsClientDuringCleanup(ContainerId deviceId)
        {
            return clientsDuringCleanup.Contains(deviceId);
        }
    }
}
