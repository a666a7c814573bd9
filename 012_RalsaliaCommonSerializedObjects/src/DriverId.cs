namespace Ralsalia.Common.SerializedObjects
{
    /// <summary>
    /// Wraps the long id of a driver so it serializes as an attribute and compares by value.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Serializable()]
    public class DriverId
    {
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public long Id { get; set; }

        public DriverId()
        {
        }

        public DriverId(long id)
        {
            Id = id;
        }

        public bool Equals(DriverId obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            return obj.Id == Id;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != typeof (DriverId)) return false;
            return Equals((DriverId) obj);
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
