/*
 * Holds a profile for XML serialization: an id, a name, a description and a filter expression,
 * each a plain get/set over a private field. Name, Description and ProfileId are virtual and can
 * be overridden by subclasses, but Filter is not. ToString reads Name and Description through
 * their getters, which may be overridden, but reads the id straight from the field.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Schema;
using System.Xml.Serialization;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Common
{
    [Serializable]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [XmlType(AnonymousType = true)]
    [XmlRoot(Namespace = "", IsNullable = false)]
    public class ProfileInfo
    {
        private ProfileId id;
        private String name;
        private String description;
        private FilterExpression filter;

        /// <summary>
        /// Unqualified form writes the element name without a namespace qualifier.
        /// </summary>
        [XmlElement(Form=XmlSchemaForm.Unqualified)]
        public FilterExpression Filter
        {
            get
            {
                return filter;
            }
            set
            {
                filter = value;
            }
        }
	    [XmlElement(Form=XmlSchemaForm.Unqualified)]
        public virtual String Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
            }
        }

        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public virtual String Description
        {
            get
            {
                return description;
            }
            set
            {
                description = value;
            }
        }

        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public virtual ProfileId ProfileId
        {
            get
            {
                return id;
            }
            set
            {
                id = value;
            }
        }

        public override String ToString()
	    {
            return String.Format("[id={0},name={1},desc={2},filter={3}]", id, Name, Description, Filter);
	    }

    }
}
