using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Schema;
using System.Xml.Serialization;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Common {
    [XmlType(AnonymousType = true)]
    [XmlRoot(Namespace = "", IsNullable = false)]
    [DesignerCategory("code")]
    [DebuggerStepThrough]
    [GeneratedCode("xsd", "2.0.50727.1432")]
    [Serializable]
    public class ReportInfo {
        private ReportId id;
        private DateTime created;
        private int status;
        private int type;
        private String name;
        private String username;
        private String details;
        private String webReportContainerName;
        private long webReportContainerId;

        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public virtual ReportId ReportId {
            get {
                return id;
            }
            set {
                id = value;
            }
        }

        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public virtual DateTime Created {
            get {
                return created;
            }
            set {
                created = value;
            }
        }

        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public virtual ReportStatus Status {
            get {
                return (ReportStatus)status;
            }
            set {
                status = (int)value;
            }
        }

        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public virtual ReportType Type {
            get {
                return (ReportType)type;
            }
            set {
                type = (int)value;
            }
        }

        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public virtual String Name {
            get {
                return name;
            }
            set {
                name = value;
            }
        }

        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public virtual String User {
            get {
                return username;
            }
            set {
                username = value;
            }
        }

        public virtual String Details {
            get {
                return details;
            }
            set {
                details = value;
            }
        }

        public String WebReportContainerName
        {
            get
            {
                return webReportContainerName;
            }
            set
            {
                webReportContainerName = value;
            }
        }

        public long WebReportContainerId {
            get {
                return webReportContainerId;
            }
            set {
                webReportContainerId = value;
            }
        }

        public bool Equals(ReportInfo other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            return Equals(other.id, id) && other.created.Equals(created) && other.status == status && other.type == type && StringUtils.Equals(other.name, name) && StringUtils.Equals(other.username, username);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != typeof (ReportInfo)) return false;
            return Equals((ReportInfo) obj);
        }

        public override int GetHashCode()
        {
            if (id==null) return 0;
            return id.GetHashCode();
        }

        public override string ToString()
        {
            return String.Format("ID: {0}, Created: {1}, Status: {2}, Type: {3}, Name: {4}, Username: {5}", 
                id, created, status, type, name, username);
        }
    }
}
