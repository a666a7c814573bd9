namespace Ralsalia.Common.SerializedObjects
{
    /// <summary>
    /// Wraps the int id of a driver folder so it serializes as an attribute and compares by value.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Serializable()]
    public class FolderId
    {
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int Id { get; set; }

        public static FolderId Parse(int id)
        {
            return new FolderId(id);
        }

        public FolderId()
        {
        }

        public FolderId(int id)
        {
            Id = id;
        }

        public bool Equals(FolderId obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            return obj.Id == Id;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != typeof (FolderId)) return false;
            return Equals((FolderId) obj);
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
