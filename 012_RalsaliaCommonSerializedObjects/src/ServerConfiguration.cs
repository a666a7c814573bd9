using System;

namespace Ralsalia.Common.SerializedObjects
{
    [Serializable]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class ServerConfiguration {
        
        private ServerConfigurationEntry[] entriesField;
        
        public ServerConfiguration()
        {
            Entries = new ServerConfigurationEntry[0];
        }

        public ServerConfiguration(ServerConfigurationEntry[] entries)
        {
            Entries = entries;
        }

        public string GetConfigString (string key)
        {
            foreach (var configurationEntry in Entries) {
                if (BasicStringUtils.Equals(configurationEntry.Name, key)) {
                    return configurationEntry.Value;
                }
            }
            return null;
        }

        public bool HasConfigString(string configKey)
        {
            return !(GetConfigString(configKey) == null);
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("Entries", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public ServerConfigurationEntry[] Entries {
            get {
                return entriesField;
            }
            set
            {
                entriesField = value;
            }
        }
    }
  
}
