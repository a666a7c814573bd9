/*
 * Holds an installed flag, an enabled flag, a vertical and a region, each kept in a private
 * auto-property and exposed as an XML attribute through a public virtual property. The constructor
 * starts the flags as false and the strings as empty.
 */
using System;
using System.CodeDom.Compiler;

namespace Ralsalia.Common.SerializedObjects
{
    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class CeipInfo
    {
        /// <summary>
        /// XmlSerializer only uses public members, so these lowercase properties act purely as
        /// backing store for the public ones below.
        /// </summary>
        private bool installed { get; set;}
        private bool enabled { get; set; }
        private string vertical { get; set; }
        private string region { get; set; }

        /// <summary>
        /// Empty strings rather than null mean ToString prints blanks, and the serializer writes
        /// the attributes out instead of skipping them.
        /// </summary>
        public CeipInfo()
        {
            this.installed = false;
            this.enabled = false;
            this.vertical = "";
            this.region = "";
        }

        public override string ToString()
        {
            // With the defaults this prints "[installed=False, enabled=False, vertical= region=]",
            // with no comma before region.
            return String.Format("[installed={0}, enabled={1}, vertical={2} region={3}]", installed, enabled, vertical, region);
        }
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public virtual bool Installed
        {
            get
            {
                return this.installed;
            }
            set
            {
                this.installed = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public virtual bool Enabled
        {
            get
            {
                return this.enabled;
            }
            set
            {
                this.enabled = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public virtual string Vertical
        {
            get
            {
                return this.vertical;
            }
            set
            {
                this.vertical = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public virtual string Region
        {
            get
            {
                return this.region;
            }
            set
            {
                this.region = value;
            }
        }
    }
}
