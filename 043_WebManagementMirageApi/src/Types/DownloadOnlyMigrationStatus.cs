using DocAttributes;


namespace Web.Management.MirageApi.Types
{
    /// <summary>
    /// Lists the possible values of a Cvd's DownloadOnlyMigrationStatus property.
    /// </summary>
    [EnumToString]
    [Since("5.3.0")]
    public class DownloadOnlyMigrationStatus
    {
        /// <summary>
        /// The migration is complete.
        /// </summary>
        [StringMember]
        public const string COMPLETE = "Complete";

        /// <summary>
        /// The migration failed. A subsequent attempt can be made to migrate the Cvd.
        /// </summary>
        [StringMember]
        public const string FAILED = "Failed";

        /// <summary>
        /// The migration is in progress. The Cvd is doing the download in the back.
        /// The Cvd has already initialized the machine from the centralized data.
        /// </summary>
        [StringMember]
        public const string DOWNLOADING = "Downloading";
    }
}
