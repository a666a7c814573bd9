using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Schema;
using System.Xml.Serialization;
using Ralsalia.Common;

namespace Ralsalia.Management.Common {
    [XmlType(AnonymousType = true)]
    [XmlRoot(Namespace = "", IsNullable = false)]
    [DesignerCategory("code")]
    [DebuggerStepThrough]
    [GeneratedCode("xsd", "2.0.50727.1432")]
    [Serializable]
    public class ServerStorageReport : BasicReport {
        public ServerStorageReport() {
            Volumes = new List<VolumeInfo>();
            Build = StringUtils.GetCurrentAssemblyVersionString();
        }

        public List<VolumeInfo> Volumes { get; set; }

        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public string Build { get; set; }

        [DesignerCategory("code")]
        [DebuggerStepThrough]
        [GeneratedCode("xsd", "2.0.50727.1432")]
        [XmlRoot(Namespace = "", IsNullable = false)]
        [XmlType(AnonymousType = true)]
        [Serializable]
        public class VolumeInfo {
            [XmlElement(Form = XmlSchemaForm.Unqualified)]
            public string Name { get; set; }

            [XmlElement(Form = XmlSchemaForm.Unqualified)]
            public long VolumeId { get; set; }

            [XmlElement(Form = XmlSchemaForm.Unqualified)]
            public string Path { get; set; }

            [XmlElement(Form = XmlSchemaForm.Unqualified)]
            public long NumOfCvds { get; set; }

            [XmlElement(Form = XmlSchemaForm.Unqualified)]
            public long NumOfBis { get; set; }

            [XmlElement(Form = XmlSchemaForm.Unqualified)]
            public long NumOfFiles { get; set; }

            [XmlElement(Form = XmlSchemaForm.Unqualified)]
            public string Capacity { get; set; }

            [XmlElement(Form = XmlSchemaForm.Unqualified)]
            public string FreeSpace { get; set; }
        }
    }
}
