/*
 * Named preference value tied to a Sid, with a long Id.
 */
namespace Ralsalia.Common.SerializedObjects
{
    using System.Xml.Serialization;

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class UserPreferenceEntity
    {
        private long id;

        private string name;
        /// <summary>
        /// The field shares its name with the setter's implicit value parameter, so the Value
        /// setter must write this.value.
        /// </summary>
        private string value;
        private string sid;

        [XmlAttribute()]
        public virtual string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        /// <summary>
        /// Sid has no XmlAttribute, so the XML serializer writes it as a child element, while Name,
        /// Value and Id go out as attributes of the UserPreferenceEntity root.
        /// </summary>
        public virtual string Sid
        {
            get { return this.sid; }
            set { this.sid = value; }
        }

        [XmlAttribute()]
        public virtual string Value
        {
            get { return this.value; }
            set { this.value = value; }
        }

        [XmlAttribute()]
        public virtual long Id
        {
            get { return this.id; }
            set { this.id = value; }
        }
    }
}
