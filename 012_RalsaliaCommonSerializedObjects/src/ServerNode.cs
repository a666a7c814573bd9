/*
 * Describes one server node for XML exchange: its identity, load figures, binding and SSL settings
 * and version, each held in a private field behind a virtual property with no checks. Identity is
 * the pair of ID and Guid. Equals and GetHashCode read only those two fields, so two nodes that
 * differ in server name, load or address still compare equal. Most values are XML attributes,
 * while the nullable Time and Connections and the unattributed ID become child elements. ToString
 * gives a one-line summary that leaves out CPU, memory, Time and certificate values.
 */
using System;

namespace Ralsalia.Common.SerializedObjects
{
    [Serializable()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class ServerNode {
        /// <summary>
        /// Backs ID, and together with guid forms the identity that Equals and GetHashCode compare.
        /// </summary>
        private int id;
        private DateTime? time;
        private long upTime;
        private string server;
        /// <summary>
        /// Null means no connection count is set, as distinct from zero; ToString still prints a
        /// null count as 0.
        /// </summary>
        private int? connections;
        private int maxConnections;
        private string guid;
        private bool obsolete;
        private bool management;
        /// <summary>
        /// Stored as a plain int and exposed only as the ServerNodeStatus enum through Up, with a
        /// cast in each direction.
        /// </summary>
        private int up;
        /// <summary>
        /// Cpu, UsedMemory and TotalRAM are carried in XML attributes but do not appear in
        /// ToString.
        /// </summary>
        private int cpu;
        private long usedMemory;
        private long totalRam;
        private string bindAddress;
        private int bindPort;
        private bool useSslTransport;
        private string certificateSubjectName;
        private string certificateIssuerName;
        private string version;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute()]
        public virtual System.Nullable<DateTime> Time {
            // XmlSerializer does not allow a Nullable<T> value as an XML attribute, which is why
            // Time and Connections are marked as elements while the other value types are
            // attributes.
            get {
                return time;
            }
            set {
                time = value;
            }
        }
  
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute()]
        public virtual System.Nullable<int> Connections {
            get {
                return connections;
            }
            set {
                connections = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public virtual int MaxConnections {
            get {
                return maxConnections;
            }
            set {
                maxConnections = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public virtual string Server {
            get {
                return server;
            }
            set {
                server = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public virtual long UpTime {
            get {
                return upTime;
            }
            set {
                upTime = value;
            }
        }

        /// <summary>
        /// Leaves every field at its default (ID 0, Guid null, Time and Connections null) so
        /// XmlSerializer, which needs a parameterless constructor, can create the node and then
        /// fill its properties.
        /// </summary>
        public ServerNode()
        {
        }

        public override string ToString()
        {
            // Reads the fields directly, so a subclass overriding a virtual property does not
            // change this text. A null connections prints as 0 through GetValueOrDefault; for
            // example, connections null and maxConnections 50 give connections=0/50.
            return string.Format(
                "[id={0}, server={1}, connections={2}/{3}, guid={4}, obsolete={5}, management={6}, up={7}, uptime={8}, bind-address={9}, use-ssl-transport={10}, version={11}]",
                id, server, connections.GetValueOrDefault(), maxConnections, guid, obsolete,
                management, up, upTime, bindAddress, useSslTransport, version
                );
        }

        /// <remarks/>
        public virtual int ID {
            // ID has no XML mapping attribute, so XmlSerializer still writes it, as a child
            // element named ID.
            get {
                return id;
            }
            set
            {
                id = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public virtual string Guid {
            get {
                return guid;
            }
            set
            {
                guid = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public virtual bool Obsolete {
            get {
                return obsolete;
            }
            set {
                obsolete = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public virtual ServerNodeStatus Up {
            get {
                // The cast accepts any int without checking it against the members of
                // ServerNodeStatus, and the XML attribute carries the member name rather than the
                // number.
                return (ServerNodeStatus) up;
            }
            set {
                up = (int) value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public virtual bool Management {
            get {
                return management;
            }
            set {
                management = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public virtual int Cpu {
            get {
                return cpu;
            }
            set {
                cpu = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public virtual long UsedMemory {
            get {
                return usedMemory;
            }
            set {
                usedMemory = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public virtual long TotalRAM {
            get {
                return totalRam;
            }
            set {
                totalRam = value;
            }
        }

        /// <summary>
        /// The bind address for the node server.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public virtual string BindAddress {
            get {
                return bindAddress;
            }
            set {
                bindAddress = value;
            }
        }

        /// <summary>
        /// The bind port for the node server.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public virtual int BindPort {
            get {
                return bindPort;
            }
            set {
                bindPort = value;
            }
        }

        /// <summary>
        /// Should this node use ssl transport.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public virtual bool UseSslTransport {
            // Nothing here ties this flag to CertificateSubjectName or CertificateIssuerName; all
            // three are independent values that a caller reads together.
            get {
                return useSslTransport;
            }
            set {
                useSslTransport = value;
            }
        }

        /// <summary>
        /// The certificate name to use if ssl transport is used.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public virtual string CertificateSubjectName {
            get {
                return certificateSubjectName;
            }
            set {
                certificateSubjectName = value;
            }
        }

        /// <summary>
        /// If ssl transport is used, the certificate issuer name of the server cert. should be privided here,
        /// in order to create a valid list of trusted issuers for this node.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public virtual string CertificateIssuerName {
            get {
                return certificateIssuerName;
            }
            set {
                certificateIssuerName = value;
            }
        }

        /// <summary>
        /// The version of the Node Server.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public virtual string Version {
            get {
                return version;
            }
            set {
                version = value;
            }
        }

        /// <summary>
        /// Compares only id and guid, the guid through string equality, which is ordinal and treats
        /// two nulls as equal. It is protected and virtual so a subclass can extend the comparison.
        /// </summary>
        protected virtual bool Equals(ServerNode other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            // For example, two nodes with ID 5 and a null Guid are equal even when their Server
            // and BindPort values differ.
            return other.id == id && Equals(other.guid, guid);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Both objects must share the same runtime type, so an instance of a subclass never
            // equals a plain ServerNode, even with the same ID and Guid, which keeps Equals symmetric.
            if (obj.GetType() != GetType()) return false;
            // Reached only after the exact type check, so the cast cannot fail here.
            return Equals((ServerNode)obj);
        }

        public override int GetHashCode()
        {
            // Uses the same two fields as Equals so that equal nodes hash alike; id 2 with a null
            // guid gives 2 * 397 ^ 0 = 794. Changing ID or Guid while the node sits in a
            // hash-based collection changes its hash, so the entry can no longer be found, and
            // these two values must stay fixed while it is stored there.
            return (id.GetHashCode() * 397) ^ (guid != null ? guid.GetHashCode() : 0);
        }
    }
}
