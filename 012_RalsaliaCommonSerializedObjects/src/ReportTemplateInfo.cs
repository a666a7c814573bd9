using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
    [GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [SerializableAttribute]
    [DebuggerStepThroughAttribute]
    [DesignerCategoryAttribute("code")]
    public class ReportTemplateInfo
    {
        private readonly Guid guid;
        private readonly string name;
        private readonly string description;

        public ReportTemplateInfo(Guid guid, string name, string description)
        {
            this.guid = guid;
            this.name = name;
            this.description = description;
        }

        [XmlAttribute]
        public Guid Guid
        {
            get { return this.guid; }
        }

        [XmlAttribute]
        public string Name
        {
            get { return this.name; }
        }

        [XmlAttribute]
        public string Description
        {
            get { return this.description; }
        }

        protected bool Equals(ReportTemplateInfo other)
        {
            return Equals(guid, other.guid);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((ReportTemplateInfo)obj);
        }

        public override int GetHashCode()
        {
            return guid.GetHashCode();
        }

        public override string ToString()
        {
            return string.Format("[guid={0},name='{1}',description='{2}']", guid, name, description);
        }
    }
}
