/*
 * Holds one projection request as three values: a field, the projection applied to it and a
 * directive. It is marked for XML, binary and data-contract serialization. It offers two text
 * forms, a bracketed one from ToString and a space-separated one from GetProjectionAlias.
 */
using System;
using System.Xml.Serialization;
using System.Runtime.Serialization;

namespace Ralsalia.Common.Filter
{
    [Serializable()]
    [XmlType(AnonymousType = true)]
    [XmlRoot(Namespace = "", IsNullable = false)]
    [DataContract]
    public class ProjectionDescription
    {
        [DataMember]
        public ElementProperties Field { get; set; }
        [DataMember]
        public ProjectionProperties Projection { get; set; }
        [DataMember]
        public ProjectionDirective Directive { get; set; }

        #region Overrides of Object

        public override string ToString()
        {
            return string.Format("[Field:{0}, Projection:{1}, Directive:{2}]", Field, Projection, Directive);
        }

        #endregion

        /// <summary>
        /// Joins the string forms of the three values with single spaces; for example, field A,
        /// projection B and directive C give "A B C". Renaming any of those values changes the
        /// alias.
        /// </summary>
        public string GetProjectionAlias()
        {
            return string.Format("{0} {1} {2}", Field, Projection, Directive);
        }
    }
}
