using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
    /// <summary>
    /// A base class for CVD integrity reporting message.
    /// </summary>
    [XmlInclude(typeof(ManifestSummaryMessage))]
    [XmlInclude(typeof(SizeMismatchMessage))]
    [XmlInclude(typeof(ManifestFixedMessage))]
    [XmlInclude(typeof(GeneralMessage))]
    [XmlInclude(typeof(SigMismatchMessage))]
    [KnownType(typeof(ManifestSummaryMessage))]
    [KnownType(typeof(SizeMismatchMessage))]
    [KnownType(typeof(ManifestFixedMessage))]
    [KnownType(typeof(GeneralMessage))]
    [KnownType(typeof(SigMismatchMessage))]
    public abstract class CvdIntegrityReportMessage
    {
        /// <summary>
        /// Gets the message type.
        /// </summary>
        public abstract MessageType GetMessageType { get; }

        /// <summary>
        /// The CVD integrity report message type.
        /// </summary>
        public enum MessageType
        {
            /// <summary>
            /// Manifest summary message type.
            /// </summary>
            ManifestSummary,

            /// <summary>
            /// Data mismatch message type.
            /// </summary>
            DataMismatch,

            /// <summary>
            /// Data header mismatch message type.
            /// </summary>
            DataHeaderMismatch,

            /// <summary>
            /// Size mismatch message type.
            /// </summary>
            SizeMismatch,

            /// <summary>
            /// Meta data mismatch message type.
            /// </summary>
            MetaMismatch,

            /// <summary>
            /// General node verification error message type.
            /// </summary>
            GeneralNodeVerificationError,

            /// <summary>
            /// General error message type.
            /// </summary>
            GeneralError,

            /// <summary>
            /// Fix error message type.
            /// </summary>
            FixError,

            /// <summary>
            /// Manifest Fix success message type.
            /// </summary>
            ManifestFixed
        }
    }

    /// <summary>
    /// Describes the CVD manifest summary.
    /// </summary>
    public class ManifestSummaryMessage : CvdIntegrityReportMessage
    {
        /// <summary>
        /// Gets or sets the label of the CVD.
        /// </summary>
        public string Label { get; set; }

        /// <summary>
        /// Gets or sets the total number of files in the container.
        /// </summary>
        public uint TotalFileCount { get; set; }

        /// <summary>
        /// Gets or sets the total container file size.
        /// </summary>
        public ulong TotalFileSize { get; set; }

        /// <summary>
        /// Gets or sets the unique ID of the container.
        /// </summary>
        public string UniqueId { get; set; }

        /// <summary>
        /// Gets the message type.
        /// </summary>
        public override MessageType GetMessageType
        {
            // The type is fixed per class. It is computed and has no setter, so it carries no
            // state of its own.
            get { return MessageType.ManifestSummary; }
        }
    }

    /// <summary>
    /// Describes the signature mismatch of a directory/file.
    /// </summary>
    public class SigMismatchMessage : CvdIntegrityReportMessage
    {
        /// <summary>
        /// Gets or sets the error type.
        /// </summary>
        public MessageType MsgType { get; set; }

        /// <summary>
        /// Gets or sets the CVD path of the directory/file.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Gets or sets the file path of the manifest's signature.
        /// </summary>
        public string ManifestSig { get; set; }

        /// <summary>
        /// Gets or sets the file path of the real signature.
        /// </summary>
        public string FoundSig { get; set; }

        /// <summary>
        /// Gets the message type.
        /// </summary>
        public override MessageType GetMessageType
        {
            // Unlike the fixed-type messages, this class reports whatever MsgType holds. One class
            // therefore covers several mismatch kinds, such as DataMismatch, DataHeaderMismatch
            // and MetaMismatch. MsgType defaults to ManifestSummary, the first enum member, if
            // never set.
            get { return MsgType; }
        }
    }

    /// <summary>
    /// Describes the size mismatch of a file.
    /// </summary>
    public class SizeMismatchMessage : CvdIntegrityReportMessage
    {
        /// <summary>
        /// Gets or sets the CVD path of the file.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Gets or sets the size of the file in the manifest, in bytes.
        /// </summary>
        public long ManifestSize { get; set; }

        /// <summary>
        /// Gets or sets the size of the real file, in bytes.
        /// </summary>
        public long FoundSize { get; set; }

        /// <summary>
        /// Gets the message type.
        /// </summary>
        public override MessageType GetMessageType
        {
            // Always SizeMismatch, whatever the sizes hold. The sizes are signed, so a negative
            // value is representable.
            get { return MessageType.SizeMismatch; }
        }
    }

    /// <summary>
    /// Describes a general message.
    /// </summary>
    public class GeneralMessage : CvdIntegrityReportMessage
    {
        /// <summary>
        /// Gets or sets the error type.
        /// </summary>
        public MessageType MsgType { get; set; }

        /// <summary>
        /// Gets or sets the general message.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Gets the message type.
        /// </summary>
        public override MessageType GetMessageType
        {
            // This returns the stored MsgType, so the same class can carry GeneralError,
            // GeneralNodeVerificationError or FixError. An unset MsgType reads as ManifestSummary.
            get { return MsgType; }
        }
    }

    /// <summary>
    /// Describes a manifest fixed success message, including the path of the previous, bad manifest
    /// backup.
    /// </summary>
    public class ManifestFixedMessage : CvdIntegrityReportMessage
    {
        /// <summary>
        /// Gets or sets the path to the manifest backup.
        /// </summary>
        public string ManifestBackupPath { get; set; }

        /// <summary>
        /// Gets the message type.
        /// </summary>
        public override MessageType GetMessageType
        {
            // Always ManifestFixed. ManifestBackupPath may be null if no path was set.
            get { return MessageType.ManifestFixed; }
        }
    }
}
