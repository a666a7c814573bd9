using System.Runtime.Serialization;


namespace Web.Management.MirageApi.Types
{
    /// <summary>
    /// Holds the id and version of an image.
    /// </summary>
    [DataContract(Namespace = "evteto.mirage.mit.types")]
    public class ImageId
    {
        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        [DataMember]
        public Id Id { get; set; }

        /// <summary>
        /// Gets or sets the version.
        /// </summary>
        [DataMember]
        public ImageVersion Version { get; set; }

        /// <summary>
        /// Overrides the default ToString functionality.
        /// </summary>
        /// <returns>A string representation of the ImageId</returns>
        public override string ToString()
        {
            // This line throws NullReferenceException when Version is null, for example when a
            // payload omits it. Id goes through string.Format, so a null Id prints as empty. With
            // Major 3 and Minor 1 it prints "image version: 3.1" after the id.
            return string.Format("image id: {0}, image verion: {1}.{2}", this.Id, this.Version.Major, this.Version.Minor);
        }
    }
}
