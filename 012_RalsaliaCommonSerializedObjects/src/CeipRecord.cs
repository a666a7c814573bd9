/*
 * Holds one usage record whose ID, FeatureName and Time serialize as XML attributes and EntityId
 * and Data as elements. Data is an XmlDocument payload, and DictionaryData is a view over it that
 * is not serialized, so setting either one changes what the other returns.
 */
namespace Ralsalia.Common.SerializedObjects
{
    using System.Xml;
    using System.Xml.Serialization;
    using System.Collections.Generic;

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class CeipRecord
    {
        private long id;
        private string featureName;
        private long? entityId;
        private System.DateTime time;
        private XmlDocument data;
        /// <summary>
        /// These names are shared by both accessors of DictionaryData, so the written layout and
        /// the read layout always match.
        /// </summary>
        private static readonly string CeipRecordRootString = "CeipRecord";
        private static readonly string CeipRecordPropString = "Prop";
        private static readonly string CeipRecordAttrString = "Name";
        [XmlAttribute]
        public virtual long ID
        {
            get { return this.id; }
            set { this.id = value; }
        }
        [XmlAttribute]
        public virtual string FeatureName
        {
            get { return this.featureName; }
            set { this.featureName = value; }
        }
        [XmlElement]
        public virtual long? EntityId
        {
            get { return this.entityId; }
            set { this.entityId = value; }
        }
        [XmlAttribute]
        public virtual System.DateTime Time
        {
            get { return this.time; }
            set { this.time = value; }
        }
        [XmlElement]
        public virtual XmlDocument Data
        {
            get
            {
                return this.data;
            }

            set
            {
                this.data = value;
            }
        }

        [XmlIgnore]
        public virtual Dictionary<string, string> DictionaryData
        {
            get
            {
                var resDict = new Dictionary<string, string>();
                // Requires Data to be set. The absolute path matches only Prop elements that are
                // direct children of a CeipRecord document root, so any other shape yields an
                // empty dictionary.
                var propNodes = this.data.SelectNodes(string.Format("/{0}/{1}", CeipRecordRootString, CeipRecordPropString));
                if (propNodes != null)
                {
                    foreach (XmlNode propNode in propNodes)
                    {
                        // Prop elements with no Name, an empty Name or empty text are skipped, so
                        // an entry set with an empty value is lost on the way back, and a repeated
                        // Name makes Add throw.
                        if (propNode.Attributes != null && (propNode.Attributes[CeipRecordAttrString] != null && !string.IsNullOrEmpty(propNode.Attributes[CeipRecordAttrString].Value) && !string.IsNullOrEmpty(propNode.InnerText)))
                        {
                            resDict.Add(propNode.Attributes[CeipRecordAttrString].Value, propNode.InnerText);
                        }
                    }
                }

                return resDict;
            }
            set
            {
                // Builds a whole new document instead of editing Data; for example {"a": "1"}
                // becomes <CeipRecord><Prop Name="a">1</Prop></CeipRecord>.
                var data = new XmlDocument();
                var root = data.CreateElement(CeipRecordRootString);
                data.AppendChild(root);
                foreach (var keyValuePair in value)
                {
                    var prop = data.CreateElement(CeipRecordPropString);
                    prop.SetAttribute(CeipRecordAttrString, keyValuePair.Key);
                    prop.InnerText = keyValuePair.Value;
                    root.AppendChild(prop);
                }

                this.data = data;
            }
        }
    }
}
