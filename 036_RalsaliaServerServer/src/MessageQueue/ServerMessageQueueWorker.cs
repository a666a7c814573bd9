using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.MessageQueue;

namespace Ralsalia.Server.Server.MessageQueue
{
    /// <summary>
    /// Hands each message type the server handles to its actor, decoding the message's data: a
    /// device id, a log level, a volume id, a base image id, dump arguments, MAC addresses, the
    /// volumes' signatures or a sysreport collection.
    /// </summary>
    public class ServerMessageQueueWorker
    {
        private readonly IServerMessageActor actor;

        public ServerMessageQueueWorker(IServerMessageActor actor)
        {
            this.actor = actor;
        }

        public void PrepareWorker(PeriodicMessageQueueWorker worker)
        {
            worker.RegisterHandler(MessageType.SetLogLevel, actor.SetLogLevel);
            worker.RegisterHandler(MessageType.UpdateLogParameters, data => actor.UpdateLogParameters());
            worker.RegisterHandler(MessageType.MountVolumes, data => actor.MountVolume(int.Parse(data)));
            worker.RegisterHandler(MessageType.UnmountVolumes, data => actor.UnmountVolume(int.Parse(data)));
            worker.RegisterHandler(MessageType.FlushSisTxLog, data => actor.FlushSisTransactionLogs());
            worker.RegisterHandler(MessageType.RefreshServer, data => actor.RefreshServer());
            worker.RegisterHandler(MessageType.StopServer, data => actor.StopServer());
            worker.RegisterHandler(MessageType.DisconnectClient, data => actor.DisconnectDevice(ContainerId.Parse(data)));
            worker.RegisterHandler(MessageType.RejectDevice, data => actor.RejectDevice(ContainerId.Parse(data)));
            worker.RegisterHandler(MessageType.RemoveDevice, data => actor.RemoveDevice(ContainerId.Parse(data)));
            worker.RegisterHandler(MessageType.SuspendDevice, data => actor.SuspendDevice(ContainerId.Parse(data)));
            worker.RegisterHandler(MessageType.WakeupDevice, data => actor.WakeupDevice(ContainerId.Parse(data)));
            worker.RegisterHandler(MessageType.CollectSysreportOnDevice, data => actor.CollectSysreportOnDevice(ContainerId.Parse(data)));
            worker.RegisterHandler(MessageType.AutoSuspendDevice, data => actor.AutoSuspendDevice(ContainerId.Parse(data)));
            worker.RegisterHandler(MessageType.CancelDownload, data => actor.CancelDownload(ContainerId.Parse(data)));
            worker.RegisterHandler(MessageType.RestartClient, data => actor.RestartDevice(ContainerId.Parse(data)));
            worker.RegisterHandler(MessageType.GetProbHandlerNetworkMeasures, data => actor.GetProbHanlderMeasures(ContainerId.Parse(data)));
            worker.RegisterHandler(MessageType.DumpInfo, actor.DumpInfo);
            worker.RegisterHandler(MessageType.CancelBiCaching, data => actor.CancelBiCaching(ImageIdentifier.Parse(data)));
            worker.RegisterHandler(MessageType.CancelActiveDownloads, data => actor.CancelActiveDownloads());
            worker.RegisterHandler(MessageType.DumpQueuesContents, data => actor.DumpQueuesContents());
            worker.RegisterHandler(MessageType.BroadcastWakeOnLan, actor.BroadcastWakeOnLan);
            worker.RegisterHandler(MessageType.UpdatePersistentCaches, data =>
                {
                    IDictionary<int, IEnumerable<Signature>> dataSignatures, metaSignatures;
                    new VolumeSignatureContainer().DecodeSignatures(data, out dataSignatures, out metaSignatures);
                    actor.UpdatePersistentCaches(dataSignatures, metaSignatures);
                });
            worker.RegisterHandler(MessageType.CollectSysreportOnServer, data =>
                actor.CollectSysreportOnServer(new ServerSysreportExcavatorParameters(CollectSysreportOnServerMessage.Decode(data))));
        }
    }
}
