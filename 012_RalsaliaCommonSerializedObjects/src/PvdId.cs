namespace Ralsalia.Common.SerializedObjects
{
    /// <summary>
    /// Wraps the long id of a persistent virtual desktop (CVD) so it serializes as an attribute and compares by value.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Serializable()]
    public class PvdId
    {
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public long Id { get; set; }

        public static PvdId Parse(string id)
        {
            return new PvdId(long.Parse(id));
        }

        public PvdId()
        {
        }

        public PvdId(long id)
        {
            Id = id;
        }

        public bool Equals(PvdId obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            return obj.Id == Id;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != typeof (PvdId)) return false;
            return Equals((PvdId) obj);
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
