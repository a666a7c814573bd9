/*
 * Records one MongoDB server node as a data contract: host, port, data volume, Windows service,
 * activity and disk-space state. Enum-valued state is held in long fields and cast in the property
 * accessors, so any long round-trips even if it matches no named member. ToString gives a one-line
 * summary, and IsActiveInReplica reduces the replica-set status to whether the node is primary or
 * secondary.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceProcess;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Common
{
    [DataContract]
    public class MongoServerNodeInfo
    {
        private long id;
        [DataMember]
        public virtual long Id
        {
            get { return id; }
            set { id = value; }
        }
        private string hostName;
        [DataMember]
        public virtual string HostName
        {
            get { return hostName; }
            set { hostName = value; }
        }
        private long port;
        [DataMember]
        public virtual long Port
        {
            get { return port; }
            set { port = value; }
        }
        private long volumeId;
        [DataMember]
        public virtual long VolumeId
        {
            get { return volumeId; }
            set { volumeId = value; }
        }
        private string volumePath;
        [DataMember]
        public virtual string VolumePath
        {
            get { return volumePath; }
            set { volumePath = value; }
        }
        private string serviceName;
        [DataMember]
        public virtual string ServiceName
        {
            get { return serviceName; }
            set { serviceName = value; }
        }
        /// <summary>
        /// isActive is kept apart from replica membership; IsActiveInReplica does not read it.
        /// </summary>
        private bool isActive;
        [DataMember]
        public virtual bool IsActive
        {
            get { return isActive; }
            set { isActive = value; }
        }
        private DateTime creationTime;
        [DataMember]
        public virtual DateTime CreationTime
        {
            get { return creationTime; }
            set { creationTime = value; }
        }

        /// <summary>
        /// A new node starts with its service reported as Stopped and replica status Unknown until
        /// updated. The other fields start at zero or false, so InactiveCause starts as whatever
        /// member has value 0.
        /// </summary>
        private long mongoServiceStatus = (long)ServiceControllerStatus.Stopped;
        private long mongoReplicasetStatus = (long) MongoReplicaSetStatus.Unknown;
        private long freeAvailableBytes;
        private long totalAvailableBytes;
        private bool volumeHaveEnoughSpace;
        private long inactiveCause;

        [DataMember]
        public virtual MongoReplicaSetStatus MongoReplicasetStatus
        {
            get { return (MongoReplicaSetStatus)mongoReplicasetStatus; }
            set { mongoReplicasetStatus = (long)value; }
        }
        [DataMember]
        public virtual ServiceControllerStatus MongoServiceStatus
        {
            get { return (ServiceControllerStatus)mongoServiceStatus; }
            set { mongoServiceStatus = (long)value; }
        }
        [DataMember]
        public virtual long FreeAvailableBytes
        {
            get { return freeAvailableBytes; }
            set { freeAvailableBytes = value; }
        }
        [DataMember]
        public virtual long TotalAvailableBytes
        {
            get { return totalAvailableBytes; }
            set { totalAvailableBytes = value; }
        }
        [DataMember]
        public virtual bool VolumeHaveEnoughSpace
        {
            get { return volumeHaveEnoughSpace; }
            set { volumeHaveEnoughSpace = value; }
        }
        [DataMember]
        public virtual MongoInactiveCause InactiveCause
        {
            get { return (MongoInactiveCause)inactiveCause; }
            set { inactiveCause = (long)value; }
        }

        public override string ToString()
        {
            // Free bytes print before total, as "free out of total", and the blocked flag is the
            // negation of VolumeHaveEnoughSpace.
            return
                string.Format(
                    "Id: {0}, HostName: {1}, ServiceName: {2}, Port: {3}, Active: {4}, VolumePath: {5}, Replica status: {6}, Service status: {7}, Space usage: {8} out of {9}, blocked: {10}, disabled cause: {11}",
                    Id, hostName, serviceName, port, IsActive, volumePath,
                    MongoReplicasetStatus, MongoServiceStatus, FreeAvailableBytes, TotalAvailableBytes, !VolumeHaveEnoughSpace, InactiveCause);
        }

        public bool IsActiveInReplica()
        {
            // Only Primary and Secondary count; every other status, including the initial Unknown,
            // gives false.
            return (MongoReplicasetStatus == MongoReplicaSetStatus.Primary ||
                    MongoReplicasetStatus == MongoReplicaSetStatus.Secondary);
        }
    }
}
