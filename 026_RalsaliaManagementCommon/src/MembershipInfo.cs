/*
 * Data-contract types that carry a machine's membership: MembershipInfo holds either a Workgroup
 * (workgroup plus machine name) or a DomainJoin blob, and InstanceKeys wraps a string array. All
 * derive from RvmObject and expose only [DataMember] properties for serialization.
 */
using System.Runtime.Serialization;


namespace Ralsalia.Management.Common
{
    [DataContract]
    public class MembershipInfo : RvmObject
    {
        /// <summary>
        /// Each constructor sets one of the two properties and leaves the other null, which tells
        /// the two membership kinds apart.
        /// </summary>
        public MembershipInfo(Workgroup workgroup)
        {
            Workgroup = workgroup;
        }

        public MembershipInfo(DomainJoin domainJoin)
        {
            DomainJoin = domainJoin;
        }

        [DataMember]
        public Workgroup Workgroup { get; set; }

        [DataMember]
        public DomainJoin DomainJoin { get; set; }
    }

    [DataContract]
    public class Workgroup : RvmObject
    {
        public Workgroup(string workgroupName, string machineName)
        {
            WorkgroupName = workgroupName;
            MachineName = machineName;
        }

        [DataMember]
        public string WorkgroupName { get; set; }

        [DataMember]
        public string MachineName { get; set; }
    }

    [DataContract]
    public class DomainJoin : RvmObject
    {
        public DomainJoin(string djoinBlob)
        {
            DjoinBlob = djoinBlob;
        }
        [DataMember]
        public string DjoinBlob { get; set; }
    }

    [DataContract]
    public class InstanceKeys : RvmObject
    {
        public InstanceKeys(string[] keys)
        {
            Keys = keys;
        }
        [DataMember]
        public string[] Keys { get; set; }
    }
}
