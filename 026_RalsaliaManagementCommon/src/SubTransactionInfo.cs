using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Common {
    [GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [SerializableAttribute()]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(AnonymousType = true)]
    [XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class SubTransactionInfo {

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string PvdName {
            get {
                return this.pvdName;
            }
            set {
                this.pvdName = value;
            }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Server {
            get {
                return this.server;
            }
            set {
                this.server = value;
            }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public long TransactionId {
            get {
                return this.id;
            }
            set {
                this.id = value;
            }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public Ralsalia.Common.SerializedObjects.PvdId PvdId {
            get {
                return this.pvdId;
            }
            set {
                this.pvdId = value;
            }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public System.DateTime StartTime {
            get {
                return this.startTime;
            }
            set {
                this.startTime = value;
            }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public System.Nullable<System.DateTime> TransferStartTime {
            get {
                return this.transferStartTime;
            }
            set {
                this.transferStartTime = value;
            }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public System.Nullable<System.DateTime> EndTime {
            get {
                return this.endTime;
            }
            set {
                this.endTime = value;
            }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]        
        public Ralsalia.Common.SerializedObjects.TransactionType TransactionType {
            get {
                return this.type;
            }
            set {
                this.type = value;
            }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string BaseImageName {
            get { return biName; }
            set { biName = value; }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public ImageIdentifier BaseImageIdentifier {
            get { return biIdentifier; }
            set { biIdentifier = value; }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public ImageVersion MachineVersion {
            get {
                return this.machineVersion;
            }
            set {
                this.machineVersion = value;
            }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]        
        public ServerError Status {
            get {
                return this.status;
            }
            set {
                this.status = value;
            }
        }
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public long PostDedupFileCount {
            get {
                return postDedupFileCount;
            }
            set {
                postDedupFileCount = value;
            }
        }
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public long PostDedupDataSize {
            get {
                return postDedupDataSize;
            }
            set {
                postDedupDataSize = value;
            }
        }
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public long PreLzTransferSize {
            get {
                return preLzTransferSize;
            }
            set {
                preLzTransferSize = value;
            }
        }
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public long TotalSize {
            get {
                return this.totalSize;
            }
            set {
                this.totalSize = value;
            }
        }
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public long ActualSize {
            get {
                return actualSize;
            }
            set {
                actualSize = value;
            }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public long TotalFiles {
            get {
                return totalFileCount;
            }
            set {
                totalFileCount = value;
            }
        }

        [XmlIgnore]
        public TimeSpan Duration {
            get {
                if (endTime == null) {
                    return TimeSpan.Zero;
                }

                return ((DateTime)endTime) - startTime;
            }
        }

        [XmlIgnore]
        public TimeSpan TransferDuration {
            get {
                if (transferStartTime == null || endTime == null) {
                    return TimeSpan.Zero;
                }

                return ((DateTime)endTime) - transferStartTime.Value;
            }
        }

        #region Equals

        public override bool Equals(object obj) {
            if (ReferenceEquals(null, obj)) {
                return false;
            }
            if (ReferenceEquals(this, obj)) {
                return true;
            }
            if (obj.GetType() != typeof(SubTransactionInfo)) {
                return false;
            }
            return Equals((SubTransactionInfo)obj);
        }

        public bool Equals(SubTransactionInfo other) {
            if (ReferenceEquals(null, other)) {
                return false;
            }
            if (ReferenceEquals(this, other)) {
                return true;
            }
            return other.id == id;
        }

        public override int GetHashCode() {
            return id.GetHashCode();
        }

        #endregion

        public override string ToString() {
            return string.Format("[id={0},pvdid={1},startTime={2},endTime={3},transactionType={4},baseImage={5},machineVersion={6},status={7}]",
                                 TransactionId, PvdId, startTime, endTime, type, BaseImageIdentifier, machineVersion, status);

        }

        private long id;
        private Ralsalia.Common.SerializedObjects.PvdId pvdId;
        private string pvdName;
        private DateTime startTime;
        private DateTime? transferStartTime;
        private DateTime? endTime;
        private Ralsalia.Common.SerializedObjects.TransactionType type;
        private long totalFileCount;
        private long postDedupFileCount;
        private long postDedupDataSize;
        private long preLzTransferSize;
        private long totalSize;
        private long actualSize;
        private string biName;
        private ImageIdentifier biIdentifier;
        private ImageVersion machineVersion;
        private ServerError status;
        private string server;
    }
}
