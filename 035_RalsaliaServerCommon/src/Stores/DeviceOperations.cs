using System.Collections.Generic;
using System.Linq;
using NHibernate;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.MessageQueue;

namespace Ralsalia.Server.Common.Stores
{
    /// <summary>
    /// Device operations through the database: a device's mode is kept on its container, and
    /// its server is told to disconnect or remove it by a queued message.
    /// </summary>
    public class DeviceOperations : IDeviceOperations
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(DeviceOperations));

        private readonly IPureDatabaseEnvironment environment;

        public DeviceOperations(IPureDatabaseEnvironment environment)
        {
            this.environment = environment;
        }

        private ICommonStorageOperations Operations
        {
            get { return environment.CommonStorageOperations; }
        }

        public DeviceState[] SuspendDevices(IEnumerable<ContainerId> containerIds)
        {
            return environment.Storage.RunUpdate(s => Suspend(s, Operations.GetContainers(s, containerIds.ToList())));
        }

        public DeviceState[] SuspendCvdDevices(PvdId cvdId)
        {
            return environment.Storage.RunUpdate(s => Suspend(s, Operations.ListContainers(s, cvdId, true).AsList()));
        }

        private DeviceState[] Suspend(ISession session, IList<Container> containers)
        {
            DeviceState[] states = containers.Select(c => new DeviceState(c.ContainerId, c.State)).ToArray();
            foreach (Container container in containers)
            {
                logger.DebugFormat("Suspending device {0} (was {1})", container.ContainerId, container.State);
                Operations.SetContainerState(session, container.ContainerId, ContainerMode.ManuallySuspended);
                Disconnect(session, container);
            }
            return states;
        }

        public void RestoreDevicesMode(IEnumerable<DeviceState> states)
        {
            if (states == null)
            {
                return;
            }
            environment.Storage.RunUpdate(s =>
            {
                foreach (DeviceState state in states)
                {
                    if (Operations.GetContainer(s, state.ContainerId) != null)
                    {
                        Operations.SetContainerState(s, state.ContainerId, state.Mode);
                    }
                }
            });
        }

        public bool AreCvdDevicesDisconnected(PvdId cvdId)
        {
            return environment.Storage.RunQuery(s => Operations.ListContainers(s, cvdId, true).All(c => !DeviceUtils.IsConnectedToServer(c)));
        }

        public void DisconnectCvdDevices(PvdId cvdId, bool markPendingServerAction)
        {
            environment.Storage.RunUpdate(s =>
            {
                IList<Container> containers = Operations.ListContainers(s, cvdId, true).AsList();
                if (markPendingServerAction)
                {
                    Operations.MarkContainersAsPendingServerAction(s, containers);
                }
                foreach (Container container in containers)
                {
                    Disconnect(s, container);
                }
            });
        }

        public void RemoveCvdDevices(PvdId cvdId)
        {
            environment.Storage.RunUpdate(s =>
            {
                IList<Container> containers = Operations.ListContainers(s, cvdId, true).AsList();
                Operations.MarkContainersAsPendingServerAction(s, containers);
                foreach (Container container in containers.Where(c => c.ServerID.HasValue))
                {
                    Operations.EnqueueMessage(s, MessageType.RemoveDevice, container.ServerID.Value, container.ContainerId.ToString());
                }
            });
        }

        private void Disconnect(ISession session, Container container)
        {
            if (DeviceUtils.IsConnectedToServer(container))
            {
                Operations.EnqueueMessage(session, MessageType.DisconnectClient, container.ServerID.Value, container.ContainerId.ToString());
            }
        }
    }
}
