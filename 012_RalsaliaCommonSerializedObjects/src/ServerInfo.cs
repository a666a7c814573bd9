using System;
namespace Ralsalia.Common.SerializedObjects
{
    [Serializable]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class ServerInfo {
        
        private string idField;
        private int nodeIdField;
        private string nodeNameField;
        private DateTime serverTimeField;
        private DateTime serverUtcTimeField;
        
        public ServerInfo() {
        }

        public ServerInfo(string serverId, int nodeId, string nodeName, DateTime serverTime, DateTime serverUtcTime)
        {
            Id = serverId;
            NodeId = nodeId;
            NodeName = nodeName;
            ServerTime = serverTime;
            ServerUtcTime = serverUtcTime;
        }

        public override string ToString()
        {
            return string.Format("IdField: {0}, NodeIdField: {1}, NodeNameField: {2}, ServerTimeField: {3}, ServerUtcTimeField: {4}", idField, nodeIdField, nodeNameField, serverTimeField, serverUtcTimeField);

        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Id {
            get {
                return idField;
            }
            set {
                idField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int NodeId {
            get {
                return nodeIdField;
            }
            set {
                nodeIdField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string NodeName {
            get {
                return nodeNameField;
            }
            set {
                nodeNameField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public System.DateTime ServerTime {
            get {
                return serverTimeField;
            }
            set {
                serverTimeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public System.DateTime ServerUtcTime {
            get {
                return serverUtcTimeField;
            }
            set {
                serverUtcTimeField = value;
            }
        }
    }
}
