/*
 * Holds the outcome of a drive compatibility check in XML-serializable form: the source byte
 * count, the source and target drive arrays, and an optional ValidationProblem. Valid and Blocking
 * are not stored but derived from ValidationProblem, so assigning or clearing it is the only way
 * to change them. ToString summarizes the result for logs, giving array lengths rather than
 * contents.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Xml.Serialization;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Common
{
    [XmlType(AnonymousType = true)]
    [XmlRoot(Namespace = "", IsNullable = false)]
    [DesignerCategoryAttribute("code")]
    [DebuggerStepThroughAttribute()]
    [Serializable]
    public class DriveCompatibilityValidationResult
    {
        /// <summary>
        /// True exactly when no ValidationProblem is set.
        /// </summary>
        [XmlAttribute]
        public bool Valid
        {
            get
            {
                return ValidationProblem == null;
            }            
        }

        [XmlAttribute]
        public bool Blocking
        {
            get
            {
                // Checking Valid first avoids dereferencing a null ValidationProblem, and it makes
                // a valid result never blocking.
                if (Valid)
                    return false;
                return ValidationProblem.Blocking;
            }
        }

        
        private long sourceByteCount;

        
        private DriveInformation[] sourceDrivesField;

         
        private DriveInformation[] targetDrivesField;

        [XmlAttribute]
        public long SourceByteCount
        {
            get
            {
                return this.sourceByteCount;
            }
            set
            {
                this.sourceByteCount = value;
            }
        }

        [XmlArray]
        public DriveInformation[] SourceDrives
        {
            get
            {
                return this.sourceDrivesField;
            }
            set
            {
                this.sourceDrivesField = value;
            }
        }

        [XmlArray]
        public DriveInformation[] TargetDrives
        {
            get
            {
                return this.targetDrivesField;
            }
            set
            {
                this.targetDrivesField = value;
            }
        }

        [XmlElement]
        public ValidationProblem ValidationProblem
        {
            get;
            set;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(512);
            sb.Append("Valid: ").Append(Valid).AppendLine();
            // A null ValidationProblem appends nothing after the label.
            sb.Append("ValidationProblem: ").Append(ValidationProblem).AppendLine();
            sb.Append("Source Byte Count: ").Append(SourceByteCount).AppendLine();
            // A null array counts as 0, so ToString also works on a result with no drive lists.
            sb.Append("Source Drives Count: ").Append(SourceDrives == null ? 0 : SourceDrives.Length).AppendLine();
            sb.Append("Target Drives Count: ").Append(TargetDrives == null ? 0 : TargetDrives.Length).AppendLine();
            return sb.ToString(); 
        }
    }
}
