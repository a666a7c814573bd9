using System;
using System.ComponentModel;
using System.Xml.Serialization;
using Ralsalia.Common.SerializedObjects;
using System.Collections.Generic;

namespace Ralsalia.Management.Common {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="", IsNullable=false)]
    public class SystemTemplateReport : BasicReport
    {
        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public List<List<XmlableKeyValuePair<string, object>>> SqlQueryResult { get; set; }

        public SystemTemplateReport()
        {
            SqlQueryResult = new List<List<XmlableKeyValuePair<string, object>>>();
        }
    }
}
