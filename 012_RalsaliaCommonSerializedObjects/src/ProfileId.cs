using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
    /// <remarks/>
    [GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [SerializableAttribute()]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    public class ProfileId
    {
        private int idField;

        /// <remarks/>
        [XmlAttribute]
        public int Id
        {
            get { return this.idField; }
            set { this.idField = value; }
        }

        public static ProfileId Parse(int id)
        {
            return new ProfileId(id);
        }

        public ProfileId() : this(0) { }

        public ProfileId(int id)
        {
            Id = id;
        }

        public bool Equals(ProfileId obj)
        {
            if (ReferenceEquals(null, obj))
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            return obj.Id == Id;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != typeof(ProfileId)) return false;
            return Equals((ProfileId)obj);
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
