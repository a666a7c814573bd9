using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Management.Server.Server;
using Ralsalia.Server.Common.MessageQueue;

namespace Ralsalia.Management.Server
{
    /// <summary>
    /// Hands each message type the management server handles to its actor, decoding the message's
    /// data: a log level, a volume id, the signatures of the persistent caches, where to send its
    /// system report, or the parameters of an integrity run.
    /// </summary>
    public class ManagementMessageQueueWorker
    {
        private readonly IManagementMessageActor actor;

        public ManagementMessageQueueWorker(IManagementMessageActor actor)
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
            worker.RegisterHandler(MessageType.UpdatePersistentCaches, data =>
                {
                    IDictionary<int, IEnumerable<Signature>> dataSignatures, metaSignatures;
                    new VolumeSignatureContainer().DecodeSignatures(data, out dataSignatures, out metaSignatures);
                    actor.UpdatePersistentCaches(dataSignatures, metaSignatures);
                });
            worker.RegisterHandler(MessageType.CollectSysreportOnServer, data =>
                actor.CollectSysreportOnServer(new ServerSysreportExcavatorParameters(CollectSysreportOnServerMessage.Decode(data))));
            worker.RegisterHandler(MessageType.RunCvdIntegrityOnCvd, data =>
                {
                    IDictionary<string, string> p = SimpleSerializer.DecodeParameters(data);
                    actor.ScheduleCvdIntegrityReport(long.Parse(p[CvdIntegrityRunMessage.KeyCvdId]), p[CvdIntegrityRunMessage.KeyCvdName],
                                                     (CvdIntegrityMode) int.Parse(p[CvdIntegrityRunMessage.KeyMode]));
                });
            worker.RegisterHandler(MessageType.RunLayerIntegrity, data =>
                {
                    IDictionary<string, string> p = SimpleSerializer.DecodeParameters(data);
                    actor.ScheduleLayerIntegrityReport(ImageIdentifier.Parse(p[LayerIntegrityRunMessage.KeyLayerId]), p[LayerIntegrityRunMessage.KeyLayerName],
                                                       int.Parse(p[LayerIntegrityRunMessage.KeyVolumeId]), int.Parse(p[LayerIntegrityRunMessage.KeyProtocolVersion]));
                });
        }
    }
}
