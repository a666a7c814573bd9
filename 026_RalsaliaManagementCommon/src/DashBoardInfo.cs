/*
 * Holds one snapshot of dashboard figures for XML transport: device and server counts, two double
 * values, the last update time, license details, a count named RuningTasks, and upload and
 * download WAN statistics. Scalars and arrays are written as attributes of the root element, while
 * the two WanStats objects become nested elements whose own arrays are again attributes. The
 * per-severity event counts live in dictionaries marked XmlIgnore, so they are absent from the
 * XML, and an instance read back from XML starts with them empty. Apart from storage, the class
 * has only a ToString summary.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;
using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Resources;

namespace Ralsalia.Management.Common
{
    [SerializableAttribute()]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(AnonymousType = true)]
    [XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class DashBoardInfo
    {
        [XmlAttribute]
        public int DevicesOnline
        {
            get;set;
        }
        
        [XmlAttribute]
        public int DevicesOffline
        {
            get;set;
        }
        
        [XmlAttribute]
        public int PendingActivationDevices
        {
            get;set;
        }
        
        [XmlAttribute]
        public int PendingRestoreDevices
        {
            get;set;
        }
        
        [XmlAttribute]
        public int DevicesLicensed
        {
            get;set;
        }
        
        /// <summary>
        /// Starts as an empty, non-null dictionary, and the setter swaps in whatever is passed,
        /// null included. Keys are EventSeverity values, and nothing here requires every severity
        /// to be present.
        /// </summary>
        [XmlIgnore]
        public Dictionary<EventSeverity, int> ServerEventsCount
        {
            get { return serverEventsCount; }
            set { serverEventsCount = value; }
        }

        [XmlIgnore]
        public Dictionary<EventSeverity, int> ClientsEventsCount
        {
            get { return clientsEventsCount; }
            set { clientsEventsCount = value; }
        }

        /// <summary>
        /// Get-only: the array comes from Enum.GetValues once per instance and holds each defined
        /// EventSeverity value.
        /// </summary>
        [XmlAttribute]
        public EventSeverity[] Severities
        {
            get
            {
                return severities;
            }
        }

        /// <summary>
        /// Starts as five zeros from the field initializer; the setter replaces the whole array, so
        /// its length is whatever the caller supplies.
        /// </summary>
        [XmlAttribute]
        public int[] DesktopUpdates
        {
            get { return desktopUpdates; }
            set { desktopUpdates = value; }
        }

        [XmlAttribute]
        public double DataProtection
        {
            get;set;
        }

        [XmlAttribute]
        public double Compliance
        {
            get;set;
        }
        
        [XmlAttribute]
        public DateTime LastUpdate
        {
            get;set;
        }

        [XmlAttribute]
        public int TotalServers
        {
            get;set;
        }

        [XmlAttribute]
        public int ServersUp
        {
            get;set;
        }
        
        [XmlAttribute]
        public int DesktopUpdatesTotalReady
        {
            get;set;
        }

        /// <summary>
        /// Not null on a fresh instance because the backing field is initialised, but the WanStats
        /// arrays start null until filled.
        /// </summary>
        [XmlElement]
        public WanStats UploadWanStat
        {
            get
            {
                return this.uploadWanStat;
            }
            set
            {
                this.uploadWanStat = value;
            }
        }

        [XmlElement]
        public WanStats DownloadWanStat
        {
            get
            {
                return this.downloadWanStat;
            }
            set
            {
                this.downloadWanStat = value;
            }
        }

        [XmlAttribute]
        public LicenseType LicenseType
        {
            get; set;
        }

        [XmlAttribute]
        public DateTime LicenseExpiryDate
        {
            get;set;
        }

        [XmlAttribute]
        public int RuningTasks
        {
            get; set;
        }

        /// <summary>
        /// Lists only the scalar counters, the two doubles, LastUpdate and LicenseType.
        /// Dictionaries, arrays, WAN statistics, LicenseExpiryDate and RuningTasks are left out, so
        /// it is not a full dump of the object.
        /// </summary>
        public override string ToString()
        {
            return string.Format("DevicesOnline: {0}, DevicesOffline: {1}, PendingActivationDevices: {2}, PendingRestoreDevices: {3}, " + 
                "DevicesLicensed: {4}, DataProtection: {5}, Compliance: {6}, LastUpdate: {7}, TotalServers: {8}, ServersUp: {9}, " +
                "DesktopUpdatesTotalReady: {10}, LicenseType: {11}",
                DevicesOnline, DevicesOffline, PendingActivationDevices, PendingRestoreDevices, DevicesLicensed,
                DataProtection, Compliance, LastUpdate, TotalServers, ServersUp, DesktopUpdatesTotalReady, LicenseType);
        }

        private Dictionary<EventSeverity, int> serverEventsCount = new Dictionary<EventSeverity, int>();
        private Dictionary<EventSeverity, int> clientsEventsCount = new Dictionary<EventSeverity, int>();
        private readonly EventSeverity[] severities = (EventSeverity[])Enum.GetValues(typeof(EventSeverity));
        private int[] desktopUpdates = new int[5];
        private WanStats uploadWanStat = new WanStats();
        private WanStats downloadWanStat = new WanStats();
    }

    /// <summary>
    /// Holds three arrays and three longs for one WAN direction. The class does not compute Total,
    /// Average or Peak from the arrays, and it does not keep the arrays the same length.
    /// </summary>
    [SerializableAttribute()]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(AnonymousType = true)]
    [XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class WanStats
    {
        [XmlAttribute]
        public long[] BytesUncompressed
        {
            get; set;
        }
        [XmlAttribute]
        public long[] BytesCompressed
        {
            get; set;
        }
        [XmlAttribute]
        public DateTime[] Hours
        {
            get; set;
        }
        [XmlAttribute]
        public long Total
        {
            get; set;
        }
        [XmlAttribute]
        public long Average
        {
            get; set;
        }
        [XmlAttribute]
        public long Peak
        {
            get; set;
        }
    }
}
