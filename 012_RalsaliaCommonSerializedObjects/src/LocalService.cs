using System;
using System.Text;
using System.Xml.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
    using System.Xml.Serialization;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class LocalService
    {
        private string nameField;

        private string displayNameField;

        private string imagePathField;

        private int startField;

        private int typeField;

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(1024);
            sb.AppendFormat("[Name: '{0}', DisplayName: '{1}', ImagePath: '{2}', Start: {3}, Type: {4}]",
                            Name,
                            DisplayName,
                            ImagePath,
                            Start,
                            Type);
            return sb.ToString();
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var result = (DisplayName != null ? DisplayName.GetHashCode() : 0);
                result = (ImagePath != null ? result * 397 ^ ImagePath.GetHashCode() : result);
                result = (Name != null ? result * 397 ^ Name.GetHashCode() : result);
                result = result * 397 ^ Start.GetHashCode();
                result = result * 397 ^ Type.GetHashCode();
                return result;
            }
        }

        private bool Equals(LocalService other)
        {
            return DisplayName == other.DisplayName && ImagePath == other.ImagePath && Name == other.Name && Start == other.Start && Type == other.Type;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != typeof(LocalService)) return false;
            return Equals(obj as LocalService);
        }

        /// <remarks/>
        [XmlAttributeAttribute()]
        public string Name
        {
            get
            {
                return this.nameField;
            }
            set
            {
                this.nameField = value;
            }
        }

        /// <remarks/>
        [XmlAttributeAttribute()]
        public string DisplayName
        {
            get
            {
                return this.displayNameField;
            }
            set
            {
                this.displayNameField = value;
            }
        }

        /// <remarks/>
        [XmlAttributeAttribute()]
        public string ImagePath
        {
            get
            {
                return this.imagePathField;
            }
            set
            {
                this.imagePathField = value;
            }
        }

        /// <remarks/>
        [XmlAttributeAttribute()]
        public int Start
        {
            get
            {
                return this.startField;
            }
            set
            {
                this.startField = value;
            }
        }

        /// <remarks/>
        [XmlAttributeAttribute()]
        public int Type
        {
            get
            {
                return this.typeField;
            }
            set
            {
                this.typeField = value;
            }
        }
    }
}
