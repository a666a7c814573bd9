namespace Ralsalia.Server.Common.MessageQueue
{
    /// <summary>
    /// A message waiting in the database queue for the server it is addressed to (Destination,
    /// a server id). The receiver reads the data according to the message type.
    /// </summary>
    public class Message
    {
        private long id;
        private byte messageType;
        private int destination;
        private string serializedData;

        public virtual long ID
        {
            get { return id; }
            set { id = value; }
        }

        public virtual MessageType MessageType
        {
            get { return (MessageType) messageType; }
            set { messageType = (byte) value; }
        }

        public virtual int Destination
        {
            get { return destination; }
            set { destination = value; }
        }

        public virtual string SerializedData
        {
            get { return serializedData; }
            set { serializedData = value; }
        }

        public override string ToString()
        {
            return string.Format("[message={0},type={1},destination={2},data={3}]", id, MessageType, destination, serializedData);
        }
    }
}
