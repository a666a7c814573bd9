/*
 * Holds the result of computer account provisioning: the provisioning blob text, plus a flag
 * marking a join done without the requested OU, with value equality over both.
 */
namespace Ralsalia.Common.OfflineDomainJoin
{
    public class DomainJoinData
    {
        public DomainJoinData()
        {
            JoinedWithoutOu = false;
        }

        public DomainJoinData(string blob)
        {
            Blob = blob;
            JoinedWithoutOu = false;
        }

        public string Blob { get; set; }
        public bool JoinedWithoutOu { get; set; }

        public override string ToString()
        {
            return string.Format("[Blob={0}, JoinedWithoutOu={1}]", Blob, JoinedWithoutOu);
        }

        public bool Equals(DomainJoinData other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // The static object.Equals treats two null blobs as equal.
            return Equals(other.Blob, Blob) && Equals(other.JoinedWithoutOu, JoinedWithoutOu);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // Exact type check, so an instance of a subclass never equals a DomainJoinData.
            if (obj.GetType() != typeof (DomainJoinData))
            {
                return false;
            }
            return Equals((DomainJoinData) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // A null blob adds 0. The unchecked block lets the multiply by 397 wrap on
                // overflow instead of throwing, and the XOR folds in the flag's hash.
                int result = (Blob != null ? Blob.GetHashCode() : 0);
                result = (result*397) ^ JoinedWithoutOu.GetHashCode();
                return result;
            }
        }
    }
}
