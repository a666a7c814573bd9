using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Ralsalia.Management.Common
{
    /// <summary>
    /// One folder of a CVD or archive: its sub-folders and files, and the time of the content,
    /// given in the CVD's time zone (TimeZoneId); null when the CVD was never uploaded.
    /// </summary>
    [DataContract]
    public class DirectoryContents
    {
        [DataMember]
        public ShortCvdInfo Cvd { get; set; }

        [DataMember]
        public IList<ManagementDirectoryInfo> Directories { get; set; }

        [DataMember]
        public IList<ManagementFileInfo> Files { get; set; }

        [DataMember]
        public string TimeZoneId { get; set; }

        [DataMember]
        public DateTime? ContentTime { get; set; }

        [DataMember]
        public Ralsalia.Common.SerializedObjects.ImageVersion Version { get; set; }

        [DataMember]
        public IList<ShortCvdInfo> AllCvds { get; set; }
    }
}
