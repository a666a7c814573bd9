/*
 * Serializable resource identifier wrapping one long. Static factories convert the various
 * internal identifier types, and equality and hashing use IdValue only.
 */
using Ralsalia.Common.SerializedObjects;

namespace Web.Management.MirageApi.Types
{
    using System.Runtime.Serialization;

    /// <summary>
    /// The identifier of a resource
    /// </summary>
    [DataContract(Namespace = "evteto.mirage.mit.types")]
    public class Id
    {
        /// <summary>
        /// Each factory returns null for a null input instead of throwing, so an absent source
        /// identifier maps to a missing Id.
        /// </summary>
        public static Id ForVolume(VolumeWithCvdCount volume)
        {
            return null != volume ? new Id { IdValue = volume.Id } : null;
        }

        public static Id ForContainer(ContainerId containerId)
        {
            return null != containerId ? new Id { IdValue = containerId.Id } : null;
        }

        public static Id ForCvd(PvdId cvdId)
        {
            return null != cvdId ? new Id { IdValue = cvdId.Id } : null;
        }

        public static Id ForPolicy(PolicyIdentifier policyId)
        {
            // Policy and image identifiers expose ID rather than Id.
            return null != policyId ? new Id { IdValue = policyId.ID } : null;
        }

        public static Id ForLayer(ImageIdentifier imageId)
        {
            return null != imageId ? new Id { IdValue = imageId.ID } : null;
        }

        public static Id ForEvent(EventId eventId)
        {
            return null != eventId ? new Id { IdValue = eventId.Id } : null;
        }

        public static Id ForCollection(CollectionId id)
        {
            return null != id ? new Id { IdValue = id.Id } : null;
        }

        [DataMember]
        public long IdValue { get; set; }

        public bool Equals(Id other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            return Equals(IdValue, other.IdValue);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires an exact type match, so an instance of a subclass never equals an Id, even
            // with the same IdValue.
            if (obj.GetType() != typeof(Id)) return false;
            return Equals((Id)obj);
        }

        public override int GetHashCode()
        {
            // The cast keeps the low 32 bits, so IdValue 4294967297 hashes to 1, just like IdValue
            // 1. Equal ids still get equal hashes.
            return (int)IdValue;
        }
    }
}
