namespace Ralsalia.Common.SerializedObjects
{
    /// <summary>
    /// Wraps the long id of a container (device) so it serializes as an attribute and compares by value.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Serializable()]
    public class ContainerId
    {
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public long Id { get; set; }

        public static ContainerId Parse(string id)
        {
            return new ContainerId(long.Parse(id));
        }

        public ContainerId()
        {
        }

        public ContainerId(long id)
        {
            Id = id;
        }

        public bool Equals(ContainerId obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            return obj.Id == Id;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != typeof (ContainerId)) return false;
            return Equals((ContainerId) obj);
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
