namespace Ralsalia.Common.SerializedObjects
{
    /// <summary>
    /// Wraps the long id of a report so it serializes as an attribute and compares by value.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Serializable()]
    public class ReportId
    {
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public long Id { get; set; }

        public ReportId()
        {
        }

        public ReportId(long id)
        {
            Id = id;
        }

        public bool Equals(ReportId obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            return obj.Id == Id;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != typeof (ReportId)) return false;
            return Equals((ReportId) obj);
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        public override string ToString()
        {
            return Id.ToString();
        }
    }
}
