namespace Ralsalia.Common.SerializedObjects
{
    using System;

    [Serializable()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class offline
    {
        private string[] mappingsField;
        private winDir winDirField;
        private long failOnMultipleWinDirField;

        bool Equals(offline other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            return MappingsEqual(other.mappings, mappings) && Equals(other.winDir, winDir) && Equals(other.failOnMultipleWinDir, failOnMultipleWinDir);
        }

        private static bool MappingsEqual(string[] a, string[] b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
            {
                if (!string.Equals(a[i], b[i])) return false;
            }
            return true;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != typeof (offline)) return false;
            return Equals((offline) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int ret = 0;
                foreach (var singleMapping in mappings)
                {
                    ret += singleMapping.GetHashCode();
                }
                ret += winDir.path.GetHashCode();
                ret += (int) failOnMultipleWinDir;
                return ret;
            }
        }

        public override string ToString()
        {
            string mappingsString = "";
            foreach (var singleMapping in mappings)
            {
                mappingsString = string.Format("{0} ; {1}",singleMapping, mappingsString);
            }
            return string.Format("offline mappings:({0}) winDir:({1}), failOnMultipleWinDir:({2})", mappingsString, winDir.path, failOnMultipleWinDir);
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlArrayAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlArrayItemAttribute("path", Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = false)]
        public string[] mappings
        {
            get
            {
                return this.mappingsField;
            }
            set
            {
                this.mappingsField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public winDir winDir
        {
            get
            {
                return this.winDirField;
            }
            set
            {
                this.winDirField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public long failOnMultipleWinDir
        {
            get
            {
                return this.failOnMultipleWinDirField;
            }
            set
            {
                this.failOnMultipleWinDirField = value;
            }
        }
    }
  
}
