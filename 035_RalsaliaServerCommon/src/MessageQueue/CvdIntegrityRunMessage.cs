using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.MessageQueue
{
    /// <summary>
    /// Asks the management server (the destination) to run an integrity check of a CVD in the
    /// given mode. The CVD id, its name and the mode travel as SimpleSerializer parameters.
    /// </summary>
    public class CvdIntegrityRunMessage : Message
    {
        public const string KeyCvdId = "CvdId";
        public const string KeyCvdName = "CvdName";
        public const string KeyMode = "Mode";

        public CvdIntegrityRunMessage(long cvdId, string cvdName, CvdIntegrityMode mode, int destination)
        {
            MessageType = MessageType.RunCvdIntegrityOnCvd;
            Destination = destination;
            SerializedData = SimpleSerializer.EncodeParameters(new Dictionary<string, object>
            {
                { KeyCvdId, cvdId },
                { KeyCvdName, cvdName },
                { KeyMode, (int) mode }
            });
        }
    }
}
