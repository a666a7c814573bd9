/*
 * Pairs a drive compatibility result with an assignment compatibility result so both travel as one
 * XML-serializable object and print together as text.
 */
namespace Ralsalia.Management.Common
{
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Text;
    using System.Xml.Serialization;

    [XmlType(AnonymousType = true)]
    [XmlRoot(Namespace = "", IsNullable = false)]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [System.Serializable]
    public class AssignmentAndDriveCompatibilityValidationResult
    {
        [XmlElement]
        public DriveCompatibilityValidationResult DriveCompatibilityValidationResult { get; set; }

        [XmlElement]
        public AssignmentCompatibilityValidationResult AssignmentCompatibilityValidationResult { get; set; }

        public override string ToString()
        {
            // Writes one labelled line per result, each ending in a newline; a null result leaves
            // its label with nothing after it, since StringBuilder.Append of a null object appends
            // nothing.
            var info = new StringBuilder(512);
            info.Append("Drive Compatibility: ").Append(this.DriveCompatibilityValidationResult).AppendLine();
            info.Append("Assignment Compatibility: ").Append(this.AssignmentCompatibilityValidationResult).AppendLine();
            return info.ToString();
        }
    }
}
