/*
 * Name/value configuration entry with an integer Id; the XML serializer writes all three as
 * attributes of a ConfigEntity root element in no namespace, for example <ConfigEntity Name="x"
 * Value="y" Id="1" />.
 */
namespace Ralsalia.Common.SerializedObjects
{
    using System.Xml.Serialization;

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class ConfigEntity
    {
        private int id;
        private string name;
        /// <summary>
        /// The field shares its name with the setter's implicit value parameter, which is why the
        /// setter must write this.value.
        /// </summary>
        private string value;
        [XmlAttribute()]
        public virtual string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        [XmlAttribute()]
        public virtual string Value
        {
            get { return this.value; }
            set { this.value = value; }
        }

        [XmlAttribute()]
        public virtual int Id
        {
            get { return this.id; }
            set { this.id = value; }
        }
    }
}
