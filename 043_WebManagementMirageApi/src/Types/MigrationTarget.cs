using System.Runtime.Serialization;
using System.Xml.Serialization;


namespace Web.Management.MirageApi.Types
{
    /// <summary>
    /// Contains the information required to perform a migration operation on a single CVD:
    /// </summary>
    [DataContract(Namespace = "evteto.mirage.mit.types")]
    public class MigrationTarget
    {
        /// <summary>
        /// Gets or sets the CVD id to perform migration on.
        /// </summary>
        [DataMember]
        public Id CvdId { get; set; }

        /// <summary>
        /// Gets or sets the identity to use for the device after 
        /// it was migrated (can be null - if null the server will use 
        /// the original device name and assign a random computer name to it).
        /// </summary>
        [DataMember]
        public MachineIdentityInfo IdentityInfo { get; set; }
    }
}
