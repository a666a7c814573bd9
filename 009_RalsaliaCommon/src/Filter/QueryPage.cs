using System.Xml.Serialization;
using System.Collections.Generic;
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;

namespace Ralsalia.Common.Filter
{
    [Serializable()]
    [XmlType(AnonymousType = true)]
    [XmlRoot(Namespace = "", IsNullable = false)]
    [GeneratedCode("xsd", "2.0.50727.1432")]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    public class QueryPage<T> : IQueryPage<T>
    {
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public IList<T> Elements { get; set; }
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int PageCount { get; set; }
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int PageIndex { get; set; }
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int TotalElements { get; set; }
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public bool NextPageAvailable { get; set; }

        public QueryPage(IList<T> elements, int pageCount, int pageIndex, int totalElements, bool nextPageAvailable)
        {
            Elements = elements;
            PageCount = pageCount;
            PageIndex = pageIndex;
            TotalElements = totalElements;
            NextPageAvailable = nextPageAvailable;
        }
        public override string ToString()
        {
            return string.Format("QueryPage<{0}>#{1}/{2}:[ {3} ]", typeof(T).Name, PageIndex, PageCount, StringUtils.EnumerableToString(Elements, ", "));
        }
    }
}
