/*
 * Holds one transaction's record for XML serialization: its identifiers, times, type, layer,
 * machine version, status, and file and size counters. Every property is a plain get/set over a
 * private field with no validation, so values are stored exactly as supplied. The only computed
 * value is GetAverageTransferRate, which divides ActualSize by the whole seconds in
 * TransferDuration. ToString builds a one-line summary from the fields.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using System.Xml.Serialization;

namespace Ralsalia.Management.Common
{
    /// <summary>
    /// XmlRoot with an empty namespace and the unqualified XmlElement forms make XmlSerializer
    /// write each property as a plain child element named after the property; DebuggerStepThrough
    /// makes the debugger step over these members.
    /// </summary>
    [Serializable(), System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.1432"), System.ComponentModel.DesignerCategory("code"), System.Diagnostics.DebuggerStepThrough, XmlType(AnonymousType = true), XmlRoot(Namespace = "", IsNullable = false)]
    public class TransactionInfo
    {
        public override string ToString()
        {
            // Reads the fields directly and leaves out PvdName, BaseImageName, the durations and
            // the counters. Null values, such as an EndTime with no value, print as nothing after
            // their "=".
            return String.Format("[id={0},pvdid={1},startTime={2},endTime={3},transactionType={4},baseImage={5},machine={6},status={7}]",
                TransactionId, PvdId, startTime, endTime, type, BaseImageIdentifier, machineVersion, status);
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public System.TimeSpan Duration
        {
            get { return this.duration; }
            set { this.duration = value; }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public System.TimeSpan TransferDuration
        {
            get { return this.transferDuration; }
            set { this.transferDuration = value; }
        }
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string PvdName
        {
            get { return this.pvdName; }
            set { this.pvdName = value; }
        }

        private TransactionId id;

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public TransactionId TransactionId
        {
            get
            {
                return this.id;
            }
            set
            {
                this.id = value;
            }
        }

        private PvdId pvdId;

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public PvdId PvdId
        {
            get
            {
                return this.pvdId;
            }
            set
            {
                this.pvdId = value;
            }
        }

        private string pvdName;

        private DateTime startTime;

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public DateTime StartTime
        {
            get
            {
                return this.startTime;
            }
            set
            {
                this.startTime = value;
            }
        }

        /// <summary>
        /// Nullable, so a record can have no end time, unlike StartTime, which always holds a
        /// value.
        /// </summary>
        private DateTime? endTime;

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public DateTime? EndTime
        {
            get
            {
                return this.endTime;
            }
            set
            {
                this.endTime = value;
            }
        }

        private TransactionType type;

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public TransactionType TransactionType
        {
            get
            {
                return this.type;
            }
            set
            {
                this.type = value;
            }
        }

        private string biName;

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string BaseImageName
        {
            get
            {
                return this.biName;
            }
            set
            {
                this.biName = value;
            }
        }

        /// <summary>
        /// Printed by ToString as baseImage; the separate BaseImageName string is not tied to it in
        /// any way here.
        /// </summary>
        private ImageIdentifier biIdentifier;

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public ImageIdentifier BaseImageIdentifier
        {
            get
            {
                return this.biIdentifier;
            }
            set
            {
                this.biIdentifier = value;
            }
        }

        private ImageVersion machineVersion;

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public ImageVersion MachineVersion
        {
            get
            {
                return this.machineVersion;
            }
            set
            {
                this.machineVersion = value;
            }
        }

        private Ralsalia.Common.ServerError status;

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public ServerError Status
        {
            get
            {
                return this.status;
            }
            set
            {
                this.status = value;
            }
        }

        /// <summary>
        /// This and the other count and size fields below are independent. Nothing in this class
        /// relates a post-dedup value to its total or the transfer sizes to each other.
        /// </summary>
        private long totalFileCount;

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public long TotalFileCount
        {
            get
            {
                return this.totalFileCount;
            }
            set
            {
                this.totalFileCount = value;
            }
        }

        private long postDedupFileCount;

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public long PostDedupFileCount
        {
            get
            {
                return this.postDedupFileCount;
            }
            set
            {
                this.postDedupFileCount = value;
            }
        }

        private long totalSize;

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public long TotalSize
        {
            get
            {
                return this.totalSize;
            }
            set
            {
                this.totalSize = value;
            }
        }

        private long postDedupDataSize;

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public long PostDedupDataSize
        {
            get
            {
                return this.postDedupDataSize;
            }
            set
            {
                this.postDedupDataSize = value;
            }
        }

        private long preLzTransferSize;

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public long PreLzTransferSize
        {
            get
            {
                return this.preLzTransferSize;
            }
            set
            {
                this.preLzTransferSize = value;
            }
        }

        private long actualSize;

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public long ActualSize
        {
            get
            {
                return this.actualSize;
            }
            set
            {
                this.actualSize = value;
            }
        }

        private long reflectorActualTransferSize;

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public long ReflectorActualTransferSize
        {
            get
            {
                return this.reflectorActualTransferSize;
            }
            set
            {
                this.reflectorActualTransferSize = value;
            }
        }

        /// <summary>
        /// Nullable, so an unknown saving can be told apart from zero; it is stored as given and
        /// not derived from the size fields.
        /// </summary>
        private double? savingPercentage;

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public double? SavingPercentage
        {
            get
            {
                return this.savingPercentage;
            }
            set
            {
                this.savingPercentage = value;
            }
        }

        /// <summary>
        /// Calculates the average transfer rate if available.
        /// </summary>
        public long? GetAverageTransferRate()
        {
            // Only TransferDuration is used, not Duration. The cast drops the fractional part, so
            // 3.7 seconds becomes 3.
            long transferSeconds = (long) transferDuration.TotalSeconds;
            // Durations under one whole second, including zero and negative ones, give null
            // instead of a division by zero.
            if (transferSeconds < 1)
            {
                return null;
            }

            // Integer division in the units of ActualSize per second, rounded down: ActualSize
            // 10,000 over 3.7 seconds gives 10,000 / 3 = 3333.
            return ActualSize/transferSeconds;
        }

        #region Private members
        private System.TimeSpan duration;
        /// <summary>
        /// Set through TransferDuration and read by GetAverageTransferRate; while it keeps the
        /// default zero TimeSpan, the rate is null.
        /// </summary>
        private System.TimeSpan transferDuration;
        #endregion
    }
}
