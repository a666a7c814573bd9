using System.Runtime.Serialization;


namespace Web.Management.MirageApi.Types
{
    /// <summary>
    /// Holds the major and minor number of an image.
    /// </summary>
    [DataContract(Namespace = "evteto.mirage.mit.types")]
    public class ImageVersion
    {
        /// <summary>
        /// Gets or sets the major version.
        /// </summary>
        [DataMember]
        public int Major { get; set; }

        /// <summary>
        /// Gets or sets the minor version.
        /// </summary>
        [DataMember]
        public int Minor { get; set; }
    }
}
