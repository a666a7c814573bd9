using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Web.Management.MirageApi.Types
{
    /// <summary>
    /// This class holds all the relevant details of a given app policy.
    /// </summary>
    [DataContract(Namespace = "evteto.mirage.mit.types")]
    public class PolicyDetails
    {
        /// <summary>
        /// Gets or sets the Image Id.
        /// </summary>
        [DataMember]
        public ImageId ImageId { get; set; }


        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        [DataMember]
        public string Name { get; set; }
    }
}
