namespace Ralsalia.Server.Common.Entities
{
    /// <summary>
    /// How an assignment of a base image or of layers to CVDs is carried out.
    /// </summary>
    public class AssignBiFlags
    {
        /// <summary>
        /// The devices only download the image; it is applied later.
        /// </summary>
        public bool DownloadOnly { get; set; }

        /// <summary>
        /// Apply an image downloaded earlier.
        /// </summary>
        public bool ApplyOnly { get; set; }

        /// <summary>
        /// The CVDs keep their current domain membership.
        /// </summary>
        public bool KeepDomainInfo { get; set; }

        /// <summary>
        /// The assignment migrates the operating system.
        /// </summary>
        public bool Migrate { get; set; }

        /// <summary>
        /// The assignment provisions new devices.
        /// </summary>
        public bool Provisioning { get; set; }

        /// <summary>
        /// The assignment targets a reference CVD.
        /// </summary>
        public bool IsReference { get; set; }
    }
}
