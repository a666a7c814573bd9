using System.Collections.Generic;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.WakeOnLan;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Server;

namespace Ralsalia.Server.Server
{
    /// <summary>
    /// Wakes devices: the server broadcasts the magic packets in its own subnet, and asks every
    /// active branch reflector connected to it to broadcast them in the reflector's subnet.
    /// </summary>
    public class WolCoordinator : IWolCoordinator
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(WolCoordinator));

        private readonly IWolPitcher pitcher;
        private readonly ICommonStorageOperations commonStorageOperations;
        private readonly IStorage storage;

        public WolCoordinator(IWolPitcher pitcher, ICommonStorageOperations commonStorageOperations, IStorage storage)
        {
            this.pitcher = pitcher;
            this.commonStorageOperations = commonStorageOperations;
            this.storage = storage;
        }

        public void AskBranchReflectorsToBroadcastWakeOnLan(IConnectedClientsTracker connectedClientsTracker, string macs)
        {
            pitcher.WakeOnLan(macs);
            IList<Container> reflectors = storage.RunQuery(session => commonStorageOperations.ListActiveBranchReflectors(session, false));
            foreach (Container reflector in reflectors)
            {
                IServerConnector connected = connectedClientsTracker.GetConnectedClient(reflector.ContainerId);
                if (connected != null)
                {
                    logger.DebugFormat("Asking branch reflector {0} to broadcast wake on lan", reflector.ContainerId);
                    connected.Callback.BroadcastWakeOnLan(macs);
                }
            }
        }
    }
}
