/*
 * Carries the minimal identity of a Cvd, its id, name and user name, as a data contract.
 */
using System;
using System.Runtime.Serialization;
using Ralsalia.Common.SerializedObjects;


namespace Ralsalia.Management.Common
{
    [DataContract]
    public class MiniCvdInfo
    {
        [DataMember]
        public PvdId CvdId { get; set; }
        [DataMember]
        public String Name { get; set; }
        [DataMember]
        public String Username { get; set; }
    }
}
