using System;
using System.Runtime.Serialization;

namespace Ralsalia.Management.Common
{
    /// <summary>
    /// One row of the explorer's CVD list; Archived marks a CVD that no longer has a device.
    /// </summary>
    [DataContract]
    public class ExplorerCvdInfo
    {
        public ExplorerCvdInfo(long id, string name, DateTime? lastUploadTime, long size, bool archived)
        {
            Id = id;
            Name = name;
            LastUploadTime = lastUploadTime;
            Size = size;
            Archived = archived;
        }

        [DataMember]
        public long Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public DateTime? LastUploadTime { get; set; }

        [DataMember]
        public long Size { get; set; }

        [DataMember]
        public bool Archived { get; set; }
    }
}
