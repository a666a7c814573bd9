using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.MessageQueue
{
    /// <summary>
    /// Asks a server (the destination) to collect its own sysreport and send it where the
    /// collection info says. The info's members travel as SimpleSerializer parameters, the enums
    /// as numbers.
    /// </summary>
    public class CollectSysreportOnServerMessage : Message
    {
        public const string KeySysreportType = "SysreportType";
        public const string KeyDestination = "Destination";
        public const string KeyRemoteAddress = "RemoteAddress";
        public const string KeyUserName = "UserName";
        public const string KeyPassword = "Password";

        public CollectSysreportOnServerMessage(SysreportCollectionInfo collectionInfo, int destination)
        {
            MessageType = MessageType.CollectSysreportOnServer;
            Destination = destination;
            SerializedData = SimpleSerializer.EncodeParameters(new Dictionary<string, object>
            {
                { KeySysreportType, (int) collectionInfo.SysreportType },
                { KeyDestination, (int) collectionInfo.Destination },
                { KeyRemoteAddress, collectionInfo.RemoteAddress },
                { KeyUserName, collectionInfo.UserName },
                { KeyPassword, collectionInfo.Password }
            });
        }

        /// <summary>
        /// The collection info that a message's data carries.
        /// </summary>
        public static SysreportCollectionInfo Decode(string data)
        {
            IDictionary<string, string> p = SimpleSerializer.DecodeParameters(data);
            return new SysreportCollectionInfo((SysreportType) int.Parse(p[KeySysreportType]), (SysreportDestinationType) int.Parse(p[KeyDestination]),
                p[KeyRemoteAddress], p[KeyUserName], p[KeyPassword]);
        }
    }
}
