/*
 * Holds the state of one gateway server node and maps it to XML through XmlSerializer. Most
 * properties become attributes on the root element, while the nullable Time and Connections and
 * the unattributed LDAPUserPassword become child elements. Many properties also carry a
 * GatewayRestParamAttribute giving a key string and a value type. The constants on that attribute
 * class hold the same key strings. Equality and hashing look only at the ID and the Guid, so two
 * nodes with different ports, load or status still compare equal.
 */
namespace Ralsalia.Common.SerializedObjects {
    using System;
    using System.Xml.Serialization;

    
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="", IsNullable=false)]
    public class GatewayServerNode
    {
        /// <summary>
        /// Backs ID; together with guid it is the whole identity used by Equals and GetHashCode.
        /// </summary>
        private int id;
        private string server;
        private int configPort;
        /// <summary>
        /// Null means no online time has been recorded; XmlSerializer cannot write a nullable value
        /// as an attribute, so this member is written as an element.
        /// </summary>
        private DateTime? time; // Last online time
        private Int64 upTime;
        private string mirageServer;
        private int port;
        /// <summary>
        /// Nullable so an unknown count stays apart from zero; for the reason given on time,
        /// Connections is also mapped as an element.
        /// </summary>
        private int? connections;
        private int maxConnections;
        private string guid;
        private bool up;
        private int cpu;
        private Int64 usedMemory;
        private Int64 totalRam;
        private string certificateSubjectName;
        private string certificateIssuerName;
        private bool ldaps;
        private string ldapServer;
        private string ldapUser;
        private Int64 tokenTime;
        private string passcode;
        private string ldapPassword;

        public GatewayServerNode()
        {
        }

        /// <summary>
        /// Shows ID, server, config port and guid, and a null server or guid prints as empty text;
        /// e.g. id 3, server "gw1", port 443 and a null guid give "[id=3, server=gw1,
        /// configPort=443 guid=]".
        /// </summary>
        public override string ToString() {
            return string.Format("[id={0}, server={1}, configPort={2} guid={3}]", id, server, configPort, guid);
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public virtual int ID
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
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public virtual string Server
        {
            get
            {
                return server;
            }
            set
            {
                server = value;
            }
        }
        
        /// <summary>
        /// The key "config_port" equals GatewayRestParamAttribute.GATEWAY_CONFIGPORT_KEY.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        [GatewayRestParam("config_port", typeof(int))]
        public virtual int ConfigPort
        {
            get
            {
                return configPort;
            }
            set
            {
                configPort = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute()]
        public virtual DateTime? Time {
            get {
                return time;
            }
            set {
                this.time = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public virtual Int64 UpTime {
            get {
                return upTime;
            }
            set {
                this.upTime = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public virtual bool Up {
            get {
                return up;
            }
            set {
                up = value;
            }
        }
        
        /// <summary>
        /// Its key is "up_server" (MIRAGE_SERVER_KEY), which is not derived from the property name.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        [GatewayRestParam("up_server", typeof(string))]
        public virtual string MirageServer
        {
            get
            {
                return mirageServer;
            }
            set
            {
                mirageServer = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        [GatewayRestParam("server_port", typeof(int))]
        public virtual int Port
        {
            get
            {
                return port;
            }
            set
            {
                port = value;
            }
        }

        /// <summary>
        /// An element rather than an attribute because the type is nullable; its key matches
        /// CONNECTIONS_KEY.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute()]
        [GatewayRestParam("connections", typeof(int))]
        public virtual int? Connections
        {
            get
            {
                return connections;
            }
            set
            {
                connections = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        [GatewayRestParam("max_connections", typeof(int))]
        public virtual int MaxConnections
        {
            get
            {
                return maxConnections;
            }
            set
            {
                maxConnections = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        [GatewayRestParam("guid", typeof(string))]
        public virtual string Guid
        {
            get
            {
                return guid;
            }
            set
            {
                guid = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        [GatewayRestParam("cpu", typeof(int))]
        public virtual int Cpu {
            get {
                return cpu;
            }
            set {
                cpu = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        [GatewayRestParam("used_memory", typeof(Int64))]
        public virtual Int64 UsedMemory {
            get {
                return usedMemory;
            }
            set {
                this.usedMemory = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        [GatewayRestParam("total_ram", typeof(Int64))]
        public virtual Int64 TotalRAM {
            get {
                return totalRam;
            }
            set {
                totalRam = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        [GatewayRestParam("cert_name", typeof(string))]
        public virtual string CertificateSubjectName {
            get {
                return certificateSubjectName;
            }
            set {
                this.certificateSubjectName = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        [GatewayRestParam("cert_issuer", typeof(string))]
        public virtual string CertificateIssuerName {
            get {
                return certificateIssuerName;
            }
            set {
                certificateIssuerName = value;
            }
        }

        /// <summary>
        /// Passcode has an XML attribute but no GatewayRestParam, so it carries no key.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public virtual string Passcode {
            get {
                return passcode;
            }
            set {
                passcode = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        [GatewayRestParam("ldaps_enabled", typeof(bool))]
        public virtual bool Ldaps {
            get {
                return ldaps;
            }
            set {
                ldaps = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        [GatewayRestParam("auth_server", typeof(string))]
        public virtual string LdapServer {
            get {
                return ldapServer;
            }
            set {
                ldapServer = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        [GatewayRestParam("bind_user", typeof(string))]
        public virtual string LdapUser {
            get {
                return ldapUser;
            }
            set {
                ldapUser = value;
            }
        }

        /// <summary>
        /// Mapped to "session_time_out" (SESSION_TIME_KEY) although the property is named
        /// TokenTime.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        [GatewayRestParam("session_time_out", typeof(Int64))]
        public virtual Int64 TokenTime {
            get {
                return tokenTime;
            }
            set {
                tokenTime = value;
            }
        }

        /// <summary>
        /// Without any Xml attribute, XmlSerializer still writes this public read-write property,
        /// as a child element named LDAPUserPassword; its key is "bind_pass" (LDAP_PASSWD_KEY).
        /// </summary>
        [GatewayRestParam("bind_pass", typeof(string))]
        public virtual string LDAPUserPassword {
            get {
                return ldapPassword;
            }
            set {
                ldapPassword = value;
            }
        }

        /// <summary>
        /// Two nodes match when their IDs are equal and their guids are equal by object.Equals,
        /// which treats two null guids as equal. Every other property is ignored, so nodes
        /// differing only in Port or Up still match.
        /// </summary>
        protected virtual bool Equals(GatewayServerNode other) {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            return other.id == id && Equals(other.guid, guid);
        }

        /// <summary>
        /// Rejects null and any argument whose runtime type is not exactly GatewayServerNode, so an
        /// instance of a subclass passed in returns false; otherwise it defers to the typed
        /// overload.
        /// </summary>
        public override bool Equals(object obj) {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != typeof (GatewayServerNode)) return false;
            return Equals((GatewayServerNode) obj);
        }
        /// <summary>
        /// Combines the same two fields Equals uses, so equal nodes hash alike; e.g. id 2 with a
        /// null guid gives 2*397 ^ 0 = 794. Both fields are settable, so changing ID or Guid on a
        /// node held as a hash-set entry or dictionary key changes its hash.
        /// </summary>
        public override int GetHashCode() {
            return (id.GetHashCode()*397) ^ (guid != null ? guid.GetHashCode() : 0);
        }
    }


    /// <summary>
    /// Tags a property with a key string and the value type for that key. AttributeUsage allows it
    /// only on properties and, with AllowMultiple left at its default, at most once per property.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class GatewayRestParamAttribute:Attribute {
        /// <summary>
        /// Key constants; those that also appear on GatewayServerNode match its literals exactly,
        /// e.g. CPU_KEY and the Cpu property both use "cpu".
        /// </summary>
        public const string GATEWAY_NAME_KEY = "name";
        public const string GATEWAY_CONFIGPORT_KEY= "config_port";
        public const string MIRAGE_SERVER_KEY= "up_server";
        public const string GATEWAW_PORT_KEY = "server_port";
        public const string CONNECTIONS_KEY = "connections";
        public const string MAX_CONNECTIONS_KEY = "max_connections";
        public const string GUID_KEY = "guid";
        public const string CPU_KEY = "cpu";
        public const string USED_MEMORY_KEY = "used_memory";
        public const string TOTAL_RAM_KEY = "total_ram";
        public const string CERT_SUBJECT_KEY = "cert_name";
        public const string CERT_ISSUER_KEY = "cert_issuer";
        public const string LDAPS_KEY = "ldaps_enabled";
        public const string LDAP_SERVER_KEY = "auth_server";
        public const string LDAP_BIND_USER_KEY = "bind_user";
        public const string LDAP_PASSWD_KEY = "bind_pass";
        public const string SESSION_TIME_KEY = "session_time_out";
        public const string CERT_PASSWD_KEY = "cert_passwd";
        public const string CERT_CONTENT_KEY = "cert_content";

        public string Key { get; set; }

        public Type ParamType { get; set; }

        /// <summary>
        /// Stores both arguments unchanged, without checking them against the property they
        /// decorate.
        /// </summary>
        public GatewayRestParamAttribute(string key, Type paramType) {
            Key = key;
            ParamType = paramType;
        }
    }

}
