namespace Ralsalia.Common.SerializedObjects
{
    /// <summary>
    /// Wraps the long id of an event so it serializes as an attribute and compares by value.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Serializable()]
    public class EventId
    {
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public long Id { get; set; }

        public EventId()
        {
        }

        public EventId(long id)
        {
            Id = id;
        }

        public bool Equals(EventId obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            return obj.Id == Id;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != typeof (EventId)) return false;
            return Equals((EventId) obj);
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
