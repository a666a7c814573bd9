using System.Runtime.Serialization;

namespace Ralsalia.Management.Common
{
    /// <summary>
    /// A CVD's id and name, as the explorer service lists the CVDs a user may browse.
    /// </summary>
    [DataContract]
    public class ShortCvdInfo
    {
        [DataMember]
        public long Id { get; set; }

        [DataMember]
        public string Name { get; set; }
    }
}
