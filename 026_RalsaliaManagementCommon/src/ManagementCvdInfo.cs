/*
 * Holds one record of identity, policy, image and layer, transfer-counter, machine and timestamp
 * data, exchanged as XML through XmlSerializer, with each public property mapped to a child
 * element of the same name. The class has no logic beyond formatting and identity. ToString builds
 * a one-line summary from a handful of fields. Equals and GetHashCode look only at PvdId, so hash
 * sets and dictionaries treat two records with the same PvdId as the same entry, whatever their
 * other fields hold.
 */
using System;
using System.Xml.Serialization;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Common
{
    /// <summary>
    /// The root element has an empty namespace and is never written as xsi:nil. DebuggerStepThrough
    /// makes the debugger step over this class's code, including ToString, Equals and GetHashCode,
    /// so breakpoints are needed to stop inside them.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class ManagementCvdInfo
    {
        /// <summary>
        /// PvdId is the sole identity key used by Equals and GetHashCode below, and it is the first
        /// item in ToString.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute()]
        public PvdId PvdId { get; set; }

        /// <summary>
        /// Non-nullable DateTime fields like this one always get serialized; when never assigned
        /// they carry DateTime.MinValue rather than being absent.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute()]
        public System.DateTime LastUploadTime { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public ImageVersion MachineVersion { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public long PvdFileCount { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public long PvdByteCount { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public long PvdEfsByteCount { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public long PvdEfsFileCount { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public string Name { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public ContainerId ContainerId { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public string PolicyName { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public PolicyIdentifier PolicyIdentifier { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public bool ImageManagementOnly { get; set; }

        /// <summary>
        /// Image and layer data comes in pairs of a display string and an ImageIdentifier. ToString
        /// reads the base-image pairs together and dereferences the identifier whenever the string
        /// is non-empty, so both halves of a pair must be set together.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute()]
        public ImageIdentifier ActualBaseImageIdentifier { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public string ActualBaseImage { get; set; }
        
        [System.Xml.Serialization.XmlElementAttribute()]
        public string PendingBaseImage { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public ImageIdentifier PendingBaseImageIdentifier { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public ImageIdentifier ActualLayerIdentifier { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public string ActualLayer { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public string PendingLayer { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public ImageIdentifier PendingLayerIdentifier { get; set; }

        /// <summary>
        /// ContainerState, Attributes and, further down, Compliance are raw numbers; this class
        /// neither validates nor interprets them.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute()]
        public int ContainerState { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public long Attributes { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public string Username { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public ContainerServiceStatusInfo Status { get; set; }

        /// <summary>
        /// The download and upload totals are independent longs; nothing here checks that a Done
        /// value stays within its matching Count.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute()]
        public long DownloadTotalCount { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public long DownloadTotalDone { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public long DownloadTotalByteDone { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public long DownloadTotalByteCount { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public long UploadTotalByteCount { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public long UploadTotalByteDone { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public long UploadTotalDone { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public long UploadTotalCount { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public System.DateTime LastDownloadTime { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public System.DateTime ConnectTime { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public long OperationProgress { get; set; }

        /// <summary>
        /// Nullable members such as this one, Laptop and the optional dates can be left null,
        /// unlike the plain value-type members, which always hold a value (zero or false by
        /// default).
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute()]
        public int? DevicePending { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public string DriveLetters { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public string VendorName { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public int OsVersion { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public string ContainerVersion { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public string ContainerModelName { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public int Compliance { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public string ProductVersion { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public bool? Laptop { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public bool Proxy { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public bool ProxyPause { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public string Volume { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public int VolumeId { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public bool Reference { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public string Comment { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public System.DateTime? CommentDate { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public string CommentName { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public bool BlockWebAccess { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public string OsLicenseType { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public SecurityProducts SecurityProducts { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public ContainerId BranchReflectorId { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public string BranchReflectorName { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public long NetRate { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public System.DateTime? MinimalSetTime { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public bool InMigration { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public bool InRecording { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public System.DateTime? AssignDate { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public System.DateTime? ArchiveDate { get; set; }

        /// <summary>
        /// This Guid property is a string and is separate from VmId, which is a System.Guid and
        /// defaults to Guid.Empty when unset.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute()]
        public string Guid { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public string Bios { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public string UniqueId { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public System.DateTime LastScanTime { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public bool AlarmTriggered { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public long IpAddressV4 { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public string RvmInstanceId { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public System.Guid VmId { get; set; }

        /// <summary>
        /// String representation of this CVD info instance.
        /// </summary>
        public override string ToString()
        {
            // An absent policy yields an empty string; otherwise the ID and the version are joined
            // with a dot, e.g. ID 4 and version 2 give "4.2".
            var policy = PolicyIdentifier == null ? "" : PolicyIdentifier.ID + "." + PolicyIdentifier.Version;
            // Keeps only the text after the first space of the name. For "ABC 7" with identifier
            // ID 12, IndexOf returns 3, Substring(4) gives "7", and the result is "12.7". If the
            // name has no space, IndexOf returns -1, the start becomes 0, and the whole name is
            // kept. An empty or null name makes bi null.
            var bi = String.IsNullOrEmpty(PendingBaseImage) ? null : PendingBaseImageIdentifier.ID + "." + PendingBaseImage.Substring(PendingBaseImage.IndexOf(' ') + 1);
            // Same rule as for the pending base image, applied to the actual base image and its
            // identifier.
            var actualBI = String.IsNullOrEmpty(ActualBaseImage) ? null : ActualBaseImageIdentifier.ID + "." + ActualBaseImage.Substring(ActualBaseImage.IndexOf(' ') + 1);
            // String.Format prints null arguments as empty text, so an unset image shows as "bi="
            // or "actualBI=". PvdId and MachineVersion appear through their own ToString.
            return String.Format("[id={0}, policy={1}, bi={2}, actualBI={3}, machine={4}, volume={5}]", PvdId, policy, bi, actualBI, MachineVersion, Volume);
        }

        #region Equals & GetHashCode

        /// <summary>
        /// Determines if the two ManagementCvdInfo instances are equal. 
        /// Equality is determined by comparing the object's PvdId fields.
        /// </summary>
        /// <param name="other">The object to compare to.</param>
        /// <returns>True if the objects are equal, else False.</returns>
        public bool Equals(ManagementCvdInfo other)
        {
            // A null argument is never equal; the same reference is equal without looking at any
            // fields.
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            // The static object.Equals treats two null PvdIds as equal and one null as unequal;
            // otherwise it defers to PvdId's own Equals.
            return Equals(other.PvdId, PvdId);
        }

        /// <summary>
        /// Determines if the object and the argument are 2 equal objects. 
        /// </summary>
        /// <param name="obj">The argument object.</param>
        /// <returns>True if the objects are equal, else False.</returns>
        public override bool Equals(object obj)
        {
            // The as-cast turns null or any other type into null, which the typed overload then
            // reports as unequal. The == operator is not overloaded, so it still compares
            // references.
            return Equals(obj as ManagementCvdInfo);
        }
        
        /// <summary>
        /// Calculate the hash code for this instance.
        /// </summary>
        /// <returns>The hash code value.</returns>
        public override int GetHashCode()
        {
            // The hash depends only on PvdId, matching Equals: a null PvdId hashes to 0, as every
            // other record with a null PvdId does. Changing PvdId while the instance sits in a
            // hash-based collection changes its hash and leaves it unreachable there.
            return PvdId == null ? 0 : PvdId.GetHashCode();
        }

        #endregion
    }
}
