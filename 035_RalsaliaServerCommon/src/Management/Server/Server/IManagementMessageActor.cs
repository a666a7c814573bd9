/*
 * Extends the server-node message actor with two calls that schedule integrity reports, one for a
 * CVD and one for an image layer.
 */
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.MessageQueue;

namespace Ralsalia.Server.Common.Management.Server.Server
{
    public interface IManagementMessageActor : IServerNodeMessageActor
    {
        void ScheduleCvdIntegrityReport(long cvdId, string cvdName, CvdIntegrityMode mode);
        void ScheduleLayerIntegrityReport(ImageIdentifier layerId, string layerName, int volumeId, int protocolVersion);
    }
}
