using System.Diagnostics.CodeAnalysis;

namespace Ralsalia.Server.Common.FileSystem.Flattening
{
    /// <summary>
    /// Pairs an archive's info with its storage location. Equality and hashing use both, so two
    /// instances are equal only when ArchiveInfo.Equals holds and the locations match.
    /// </summary>
    public class ArchiveLocationInfo
    {
        public ArchiveInfo ArchiveInfo { get; private set; }
        public string Location { get; private set; }

        public ArchiveLocationInfo(ArchiveInfo archiveInfo, string location)
        {
            ArchiveInfo = archiveInfo;
            Location = location;
        }

        #region Equality members

        /// <summary>
        /// Determines whether the specified <see cref="System.Object"/> is equal to this instance.
        /// </summary>
        /// <param name="obj">The object to compare with the current object.</param>
        /// <returns>
        /// <c>true</c> if the specified <see cref="System.Object" /> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Exact type check, so an instance of a subclass never equals an ArchiveLocationInfo.
            if (obj.GetType() != typeof (ArchiveLocationInfo)) return false;
            return Equals((ArchiveLocationInfo) obj);
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>
        /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.
        /// </returns>
        [SuppressMessage("ReSharper", "NonReadonlyFieldInGetHashCode")]
        public override int GetHashCode()
        {
            // Overflow in the multiply wraps instead of throwing. Both properties are set only in
            // the constructor, so the hash stays stable.
            unchecked
            {
                return ((ArchiveInfo != null ? ArchiveInfo.GetHashCode() : 0) * 397) ^ (Location != null ? Location.GetHashCode() : 0);
            }
        }

        public override string ToString()
        {
            return string.Format("[Archive-Info: '{0}', Location: {1}]", ArchiveInfo, Location);
        }

        private bool Equals(ArchiveLocationInfo other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            return Equals(other.ArchiveInfo, ArchiveInfo) && Equals(other.Location, Location);
        }

        #endregion
    }
}
