using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.MessageQueue
{
    /// <summary>
    /// Asks the management server (the destination) to run an integrity check of a layer on a
    /// volume. The layer, its name, the volume and the protocol version the check is for travel
    /// as SimpleSerializer parameters.
    /// </summary>
    public class LayerIntegrityRunMessage : Message
    {
        public const string KeyLayerId = "LayerId";
        public const string KeyLayerName = "LayerName";
        public const string KeyVolumeId = "VolumeId";
        public const string KeyProtocolVersion = "ProtocolVersion";

        public LayerIntegrityRunMessage(ImageIdentifier layerId, string layerName, int volumeId, int destination, int protocolVersion)
        {
            MessageType = MessageType.RunLayerIntegrity;
            Destination = destination;
            SerializedData = SimpleSerializer.EncodeParameters(new Dictionary<string, object>
            {
                { KeyLayerId, layerId },
                { KeyLayerName, layerName },
                { KeyVolumeId, volumeId },
                { KeyProtocolVersion, protocolVersion }
            });
        }
    }
}
