using System.Runtime.Serialization;
using System.Xml.Serialization;
using DocAttributes;


namespace Web.Management.MirageApi.Types
{
    /// <summary>
    /// Provides information about the status of the download-only migration
    /// of a single Cvd. 
    /// </summary>
    [DataContract(Namespace = "evteto.mirage.mit.types")]
    [Since("5.3.0")]
    public class CvdDownloadOnlyMigrationDetails
    {
        /// <summary>
        /// The Id of the CVD for which the migration information is reported.
        /// </summary>
        [DataMember]
        public Id CvdId { get; set; }

        /// <summary>
        /// Indication of the state of the migration of the CVD. Please see 
        /// <seealso cref="DownloadOnlyMigrationStatus"/> for available values.
        /// </summary>
        [DataMember]
        public string DownloadOnlyMigrationStatus { get; set; }
    }
}
