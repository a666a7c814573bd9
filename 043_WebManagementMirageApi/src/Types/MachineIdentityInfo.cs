using System.Runtime.Serialization;
using System.Xml.Serialization;
using System.Security;
using Web.Management.MirageApi.Core;


namespace Web.Management.MirageApi.Types
{
    /// <summary>
    /// Contains the information about the device identity to install.
    /// This identity contains secrets (passwords) and thus the security considerations
    /// should be taken into consideration when using it.
    /// </summary>
    [DataContract(Namespace = "evteto.mirage.mit.types")]
    public class MachineIdentityInfo
    {
        /// <summary>
        /// Gets or sets the machine name.
        /// </summary>
        [DataMember]
        public string MachineName { get; set; }

        /// <summary>
        /// Gets or sets whether to join the machine to a domain or workgroup.
        /// </summary>
        [DataMember]
        public bool DomainMember { get; set; }

        /// <summary>
        /// Gets or sets the name of the domain or workgroup.
        /// </summary>
        [DataMember]
        public string DomainOrWorkgroupName { get; set; }

        /// <summary>
        /// Gets or sets the user to join the machine to a domain with (can be null).
        /// </summary>
        [DataMember]
        public string User { get; set; }

        /// <summary>
        /// Gets or sets the password to join the machine to a domain with (can be null).
        /// </summary>
        [DataMember]
        public string Password
        {
            // The plain-text password exists only as the return value of each get. Between calls
            // it is kept only in the SecureString.
            get
            {
                // A null secure string maps back to null, so an absent password round-trips as
                // null rather than as an empty string.
                return StoredSecureString == null ? null : CommonUtil.ConvertSecureStringToString(StoredSecureString);
            }

            set
            {
                // Assigning null clears the stored secret. Any other value, an empty string
                // included, is converted to a new SecureString.
                StoredSecureString = value == null ? null : CommonUtil.ConvertStringToSecureString(value);
            }
        }
        
        /// <summary>
        /// This member is private and has no DataMember attribute, so only Password appears on the
        /// wire.
        /// </summary>
        private SecureString StoredSecureString { get; set; }

        /// <summary>
        /// Gets or sets the LDAP path to the organizational unit (OU) to join the machine to.
        /// </summary>
        [DataMember]
        public string OU { get; set; }
    }
}
