using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Ralsalia.Management.Common
{
    /// <summary>
    /// A file or folder of a CVD; EfsUsers holds the SIDs of the users an EFS-encrypted entry is
    /// encrypted for, and is null for an entry that is not encrypted.
    /// </summary>
    [DataContract]
    public class ManagementFileSystemElementInfo
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public DateTime Modified { get; set; }

        [DataMember]
        public List<string> EfsUsers { get; set; }

        /// <summary>
        /// The base image the entry's data comes from; null when the data is in the CVD itself.
        /// </summary>
        public int? Source { get; set; }
    }
}
