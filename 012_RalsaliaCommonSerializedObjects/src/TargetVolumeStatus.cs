namespace Ralsalia.Common.SerializedObjects
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// The serialized class for classifying the status of targets.
    /// </summary>
    [DataContract]
    public class TargetVolumeStatus
    {
        /// <summary>
        /// The flags combine, e.g. LowDiskSpace | NoAccess = 0x5; a new value needs an unused bit.
        /// </summary>
        [Flags]
        public enum VolumeStatusFlags
        {
            None = 0x0,
            LowDiskSpace = 0x1,
            PathIsUnc = 0x2,
            NoAccess = 0x4,
            PathNonAscii = 0x8
        }

        /// <summary>
        /// Status values.
        /// </summary>
        [DataMember]
        public VolumeStatusFlags VolumeStatus { get; set; }
    }
}
