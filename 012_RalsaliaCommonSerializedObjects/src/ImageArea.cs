using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
    /// <remarks/>
    [GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [SerializableAttribute()]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    public class ImageArea
    {
        private RulesDirectory[] includeListField;
        
        private RulesDirectory[] excludeListField;

        public override string ToString()
        {
            var includeString = GetRulesDirectoryString(includeListField);

            var excludeString = GetRulesDirectoryString(excludeListField);

            string inc = String.IsNullOrEmpty(includeString) ? "Null" : includeString;
            string exc = String.IsNullOrEmpty(excludeString) ? "Null" : excludeString;

            return string.Format("IncludeListField: {0}, ExcludeListField: {1}", inc, exc);
        }

        private static string GetRulesDirectoryString(IEnumerable<RulesDirectory> field)
        {
            if (field == null)
            {
                return "";
            }

            var sb = new StringBuilder();
            sb.Append(": {");
            foreach (var directory in field)
            {
                sb.Append(directory);
            }
            sb.Append("}");
            return sb.ToString();
        }

        /// <remarks/>
        [XmlArrayItemAttribute("Directory", Form = XmlSchemaForm.Unqualified, IsNullable = false)]
        [XmlArrayAttribute(Form = XmlSchemaForm.Unqualified)]
        public RulesDirectory[] IncludeList
        {
            get { return this.includeListField; }
            set { this.includeListField = value; }
        }

        /// <remarks/>
        [XmlArrayItemAttribute("Directory", Form = XmlSchemaForm.Unqualified, IsNullable = false)]
        [XmlArrayAttribute(Form = XmlSchemaForm.Unqualified)]
        public RulesDirectory[] ExcludeList
        {
            get { return this.excludeListField; }
            set { this.excludeListField = value; }
        }
    }
}
