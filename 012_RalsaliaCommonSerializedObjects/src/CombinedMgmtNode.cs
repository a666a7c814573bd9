/*
 * Data-contract record of one combined management node, holding its id, name, version, volume
 * path, CPU and RAM figures and status, with a one-line text form.
 */
using System.Runtime.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
    [DataContract]
    public class CombinedMgmtNode
    {
        long id;
        string name;
        /// <summary>
        /// Status is kept as a raw long, and the Status property casts it to and from
        /// CombinedMgmtNodeStatus, so a number that is not a defined member is still stored and
        /// comes back as that number cast to the enum.
        /// </summary>
        long status;
        string version;
        string mongoVolumePath;
        int cpu;
        long ram;
        long totalRam;

        [DataMember]
        public virtual long Id
        {
            get { return this.id; }
            set { this.id = value; }
        }

        [DataMember]
        public virtual int CPU
        {
            get { return this.cpu; }
            set { this.cpu = value; }
        }

        [DataMember]
        public virtual long RAM
        {
            get { return this.ram; }
            set { this.ram = value; }
        }

        [DataMember]
        public virtual long TotalRam
        {
            get { return this.totalRam; }
            set { this.totalRam = value; }
        }


        [DataMember]
        public virtual string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        [DataMember]
        public virtual string Version
        {
            get { return this.version; }
            set { this.version = value; }
        }

        [DataMember]
        public virtual string MongoVolumePath
        {
            get { return this.mongoVolumePath; }
            set { this.mongoVolumePath = value; }
        }

        [DataMember]
        public virtual CombinedMgmtNodeStatus Status
        {
            get { return (CombinedMgmtNodeStatus)this.status; }
            set { this.status = (int)value; }
        }

        public override string ToString()
        {
            // Prints the name under the label HostName and prints the status as its raw number
            // rather than the enum name; MongoVolumePath is not included.
            return string.Format("Id: {0}, HostName: {1}, Version: {2}, CPU: {3}, RAM: {4}, Total RAM: {5}, Status: {6}", this.Id, this.name, this.version, this.cpu, this.ram, this.totalRam, this.status);
        }
    }
}
