namespace Ralsalia.Server.Common.Database
{
    /// <summary>
    /// The few columns of an assignment that deciding what to apply needs: the CVD, the layer
    /// (its row id in Guid, its BI id and version) and the assignment type. Two rows with the
    /// same values are the same assignment.
    /// </summary>
    public class LeanAssignment
    {
        public long CvdId { get; set; }

        public int Guid { get; set; }

        public int BiId { get; set; }

        public int MajorVersion { get; set; }

        public int MinorVersion { get; set; }

        public int AssignmentType { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as LeanAssignment;
            if (ReferenceEquals(null, other)) return false;
            return CvdId == other.CvdId && Guid == other.Guid && BiId == other.BiId && MajorVersion == other.MajorVersion &&
                   MinorVersion == other.MinorVersion && AssignmentType == other.AssignmentType;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int result = CvdId.GetHashCode();
                result = (result * 397) ^ Guid;
                result = (result * 397) ^ BiId;
                result = (result * 397) ^ MajorVersion;
                result = (result * 397) ^ MinorVersion;
                result = (result * 397) ^ AssignmentType;
                return result;
            }
        }
    }
}
