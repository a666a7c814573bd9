using System;
using System.Runtime.Serialization;
using DocAttributes;

namespace Web.Management.MirageApi.Types
{
    /// <summary>
    /// Represents the version parts of the the assembly version.
    /// </summary>
    [DataContract(Namespace = "evteto.mirage.mit.types")]
    [Since("5.3.0")]
    public class ServerVersion
    {
        /// <summary>
        /// Gets or sets the Major version part.
        /// </summary>
        [DataMember]
        public int Major { get; set; }

        /// <summary>
        /// Gets or sets the Minor version part.
        /// </summary>
        [DataMember]
        public int Minor { get; set; }

        /// <summary>
        /// Gets or sets the Build version part.
        /// </summary>
        [DataMember]
        public int Build { get; set; }

        /// <summary>
        /// Gets or sets the Revision version part.
        /// </summary>
        [DataMember]
        public int Revision { get; set; }

        /// <summary>
        /// Without a parameterless constructor, the DataContractSerializer creates instances
        /// without running this constructor.
        /// </summary>
        public ServerVersion(Version version)
        {
            // A null version leaves all four parts at 0 instead of throwing.
            if(version == null)
            { return; }

            this.Major = version.Major;
            this.Minor = version.Minor;
            // System.Version reports -1 for Build and Revision when they are unset, so new
            // Version(5, 3) yields Build -1 and Revision -1 here rather than 0.
            this.Build = version.Build;
            this.Revision = version.Revision;
        }
    }
}
