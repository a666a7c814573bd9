using System.Runtime.Serialization;
using System.Xml.Serialization;


namespace Web.Management.MirageApi.Types
{
    /// <summary>
    /// This class holds all the relevant details of a volume.
    /// </summary>
    [DataContract(Namespace = "evteto.mirage.mit.types")]
    public class VolumeDetails
    {
        /// <summary>
        /// Gets or sets the volume id.
        /// </summary>
        [DataMember]
        public Id Id { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the volume path.
        /// </summary>
        [DataMember]
        public string Path { get; set; }
    }
}
