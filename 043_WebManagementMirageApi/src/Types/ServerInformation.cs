using System;
using System.Runtime.Serialization;
using DocAttributes;

namespace Web.Management.MirageApi.Types
{
    /// <summary>
    /// Holds information about the server.
    /// </summary>
    [DataContract(Namespace = "evteto.mirage.mit.types")]
    [Since("5.3.0")]
    public class ServerInformation
    {
        /// <summary>
        /// Gets or sets the server version.
        /// </summary>
        [DataMember]
        public ServerVersion Version { get; set; }

        /// <summary>
        /// Gets or sets the maximum number of items in a batch operation.
        /// </summary>
        [DataMember]
        public int BatchOperationMaximum { get; set; }
    }
}
