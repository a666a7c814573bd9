using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Common
{
    /// <summary>
    /// A CVD with its archives, times given in the CVD's time zone (TimeZoneId); AllCvds are the
    /// CVDs the same user may browse.
    /// </summary>
    [DataContract]
    public class FullCvdInfo
    {
        [DataMember]
        public ShortCvdInfo Cvd { get; set; }

        [DataMember]
        public string TimeZoneId { get; set; }

        [DataMember]
        public DateTime? ContentTime { get; set; }

        [DataMember]
        public ImageVersion Version { get; set; }

        [DataMember]
        public long Size { get; set; }

        [DataMember]
        public IList<ExtendedArchiveInfo> Archives { get; set; }

        [DataMember]
        public IList<ShortCvdInfo> AllCvds { get; set; }
    }
}
