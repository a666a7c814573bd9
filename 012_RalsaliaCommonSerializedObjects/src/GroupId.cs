namespace Ralsalia.Common.SerializedObjects
{
    /// <summary>
    /// Wraps the int id of a domain group so it serializes as an attribute and compares by value.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Serializable()]
    public class GroupId
    {
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int Id { get; set; }

        public GroupId()
        {
        }

        public GroupId(int id)
        {
            Id = id;
        }

        public bool Equals(GroupId obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            return obj.Id == Id;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != typeof (GroupId)) return false;
            return Equals((GroupId) obj);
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
