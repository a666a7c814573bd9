/*
 * Describes one Mongo server instance on a host, with its port, data volume, Windows service and
 * replica-set state, for exchange through DataContract serialization. Enum-valued states are kept
 * in long fields and cast on each get and set. A new node starts with a stopped service, an
 * unknown replica state and a volume assumed to have enough space. Only properties marked
 * DataMember join the contract, so the byte counts and the space flag are not carried by it. Copy
 * builds a new node from an existing one, replacing only the values passed in.
 */
namespace Ralsalia.Common.SerializedObjects
{
    using System;
    using System.Runtime.Serialization;
    using System.ServiceProcess;

    [DataContract]
    public class MongoServerNode
    {
        private long id;

        /// <summary>
        /// Separate from Server: nothing here keeps it equal to Server.ID, and Copy always takes it
        /// from the source node.
        /// </summary>
        private int serverId;

        private string hostName;

        private long port;

        private string volumePath;

        private string serviceName;

        private DateTime creationTime;

        /// <summary>
        /// Stored as a long and cast in MongoServiceStatus; it reads as Stopped until a status is
        /// set.
        /// </summary>
        private long mongoServiceStatus = (long)ServiceControllerStatus.Stopped;

        /// <summary>
        /// Starts as Unknown, so IsActiveInReplica is false for a new node.
        /// </summary>
        private long mongoReplicasetStatus = (long)MongoReplicaSetStatus.Unknown;

        private bool isActive;

        /// <summary>
        /// Starts true, and Copy sets it to true again; ToString prints its negation as "blocked".
        /// </summary>
        private bool volumeHaveEnoughSpace = true;

        private ServerNode server;

        private long freeAvailableBytes;
        private long totalAvailableBytes;

        /// <summary>
        /// Starts at zero, which the InactiveCause getter casts to MongoInactiveCause as whatever
        /// member, if any, has that value.
        /// </summary>
        private long inactiveCause;

        [DataMember]
        public virtual long Id
        {
            get
            {
                return this.id;
            }

            set
            {
                this.id = value;
            }
        } 

        [DataMember]
        public virtual int ServerId
        {
            get
            {
                return this.serverId;
            }

            set
            {
                this.serverId = value;
            }
        }

        [DataMember]
        public virtual string HostName
        {
            get
            {
                return this.hostName;
            }

            set
            {
                this.hostName = value;
            }
        }

        [DataMember]
        public virtual long Port
        {
            get
            {
                return this.port;
            }

            set
            {
                this.port = value;
            }
        }

        [DataMember]
        public virtual string VolumePath
        {
            get
            {
                return this.volumePath;
            }

            set
            {
                this.volumePath = value;
            }
        }

        [DataMember]
        public virtual string ServiceName
        {
            get
            {
                return this.serviceName;
            }

            set
            {
                this.serviceName = value;
            }
        }

        [DataMember]
        public virtual bool IsActive
        {
            get
            {
                return this.isActive;
            }

            set
            {
                this.isActive = value;
            }
        }

        [DataMember]
        public virtual DateTime CreationTime
        {
            get
            {
                return this.creationTime;
            }

            set
            {
                this.creationTime = value;
            }
        }

        /// <summary>
        /// Has no DataMember, so this value and TotalAvailableBytes are left out of the data
        /// contract.
        /// </summary>
        public virtual long FreeAvailableBytes
        {
            get
            {
                return this.freeAvailableBytes;
            }

            set
            {
                this.freeAvailableBytes = value;
            }
        }

        public virtual long TotalAvailableBytes
        {
            get
            {
                return this.totalAvailableBytes;
            }

            set
            {
                this.totalAvailableBytes = value;
            }
        }

        /// <summary>
        /// Also not a DataMember, so the flag is not part of the contract either.
        /// </summary>
        public virtual bool VolumeHaveEnoughSpace
        {
            get
            {
                return this.volumeHaveEnoughSpace;
            }
            set
            {
                this.volumeHaveEnoughSpace = value;
            }
        }

        /// <summary>
        /// The cast back does not check the stored long, so a number outside MongoReplicaSetStatus
        /// comes back as an undefined enum value rather than failing.
        /// </summary>
        [DataMember]
        public virtual MongoReplicaSetStatus MongoReplicasetStatus {
            get {
                return (MongoReplicaSetStatus) this.mongoReplicasetStatus;
            }
            set {
                this.mongoReplicasetStatus = (long) value;
            }
        }

        [DataMember]
        public virtual ServiceControllerStatus MongoServiceStatus {
            get {
                return (ServiceControllerStatus) this.mongoServiceStatus;
            }
            set {
                this.mongoServiceStatus = (long)value;
            }
        }

        [DataMember]
        public virtual MongoInactiveCause InactiveCause
        {
            get
            {
                return (MongoInactiveCause)this.inactiveCause;
            }
            set
            {
                this.inactiveCause = (long)value;
            }
        }

        [DataMember]
        public virtual ServerNode Server
        {
            get
            {
                return this.server;
            }
            set
            {
                this.server = value;
            }
        }

        /// <summary>
        /// Example: with server null, port 27017 and VolumeHaveEnoughSpace true, the text holds
        /// "Server id: ," then "Port: 27017" and "blocked: False".
        /// </summary>
        public override string ToString()
        {
            // The server id is left empty when server is null.
            return string.Format(
                    "Id: {0}, Server id: {1}, Host name: {2}, Service name: {3}, Port: {4}, Active: {5}, Volume path: {6}, Replica status: {7}, Service status: {8}, Space usage: {9} out of {10}, blocked: {11}, disabled cause: {12}",
                    this.Id,
                    this.server != null ? (object)this.server.ID : null,
                    this.hostName,
                    this.serviceName,
                    this.port,
                    this.IsActive,
                    this.volumePath,
                    this.MongoReplicasetStatus,
                    this.MongoServiceStatus,
                    this.FreeAvailableBytes,
                    this.TotalAvailableBytes,
                    !this.VolumeHaveEnoughSpace,
                    this.InactiveCause
            );
        }

        /// <summary>
        /// True only for Primary or Secondary; Unknown and every other status give false.
        /// </summary>
        public bool IsActiveInReplica() {
            return this.MongoReplicasetStatus == MongoReplicaSetStatus.Primary ||
                   this.MongoReplicasetStatus == MongoReplicaSetStatus.Secondary;
        }

        /// <summary>
        /// Each optional argument replaces the source value when it is non-null, and otherwise the
        /// source value is kept; e.g. Copy(node, newPort: 27018) takes node's values except Port.
        /// HostName and ServerId always come from the source. FreeAvailableBytes,
        /// TotalAvailableBytes and InactiveCause are not set and keep their defaults, and
        /// VolumeHaveEnoughSpace is reset to true. sourceNode must not be null, or reading its
        /// members throws.
        /// </summary>
        public static MongoServerNode Copy(
            MongoServerNode sourceNode,
            long? newId = null,
            ServerNode newServer = null,
            string newServiceName = null,
            int? newPort = null,
            bool? newActiveState = null,
            string newVolumePath = null,
            MongoReplicaSetStatus? replicaStatus = null,
            ServiceControllerStatus? serviceStatus = null,
            DateTime? newCreationTime = null)
        {
            var resultNode = new MongoServerNode
            {
                CreationTime = newCreationTime ?? sourceNode.CreationTime,
                Id = newId ?? sourceNode.Id,
                Server = newServer ?? sourceNode.server,
                ServerId = sourceNode.ServerId,
                HostName = sourceNode.HostName,
                Port = newPort ?? sourceNode.Port,
                IsActive = newActiveState ?? sourceNode.IsActive,
                VolumePath = newVolumePath ?? sourceNode.volumePath,
                MongoReplicasetStatus = replicaStatus ?? sourceNode.MongoReplicasetStatus,
                MongoServiceStatus = serviceStatus ?? sourceNode.MongoServiceStatus,
                ServiceName = newServiceName ?? sourceNode.ServiceName,
                VolumeHaveEnoughSpace = true
            };

            return resultNode;
        }
    }
}
