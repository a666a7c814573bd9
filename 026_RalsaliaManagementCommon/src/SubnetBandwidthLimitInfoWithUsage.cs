/*
 * Extends the limit rule with measured download and upload rates in Kbps, plus read-only display
 * helpers. The presentation properties turn a missing cap into the localized Unlimited text, and
 * Type and Rule pick the site or the subnet as the rule's target. The rates take no part in
 * equality, because Equals and GetHashCode are inherited unchanged from the base class.
 */
using System;
using System.Globalization;
using System.Text;
using System.Xml.Serialization;
using Ralsalia.Common;
using Ralsalia.Common.Resources;
using Ralsalia.Common.Time;

namespace Ralsalia.Management.Common
{
    [Serializable()]
    [XmlRoot(Namespace = "", IsNullable = false), XmlType(AnonymousType = true)]
    public class SubnetBandwidthLimitInfoWithUsage : SubnetBandwidthLimitInfo
    {
        private long downloadRateKbps;
        private long uploadRateKbps;

        /// <summary>
        /// Its member names are used as text by Type.
        /// </summary>
        public enum RuleType { Site, Subnet };

        public SubnetBandwidthLimitInfoWithUsage(String subnetMaskV4, String site, long? downloadLimitKbps, long? uploadLimitKbps, String startTime, String endTime, String daysOfWeek, long downloadRateKbps, long uploadRateKbps)
            : base(subnetMaskV4, site, downloadLimitKbps, uploadLimitKbps, startTime, endTime, daysOfWeek)
        {
            this.downloadRateKbps = downloadRateKbps;
            this.uploadRateKbps = uploadRateKbps;
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public virtual long DownloadRate
        {
            get { return downloadRateKbps; }
            set { downloadRateKbps = value; }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public virtual long UploadRate
        {
            get { return uploadRateKbps; }
            set { uploadRateKbps = value; }
        }

        public String DownloadLimitPresentation
        {
            get { 
                // A set cap is printed with the invariant culture, so 2048 becomes "2048" with no
                // group separator on any locale; null yields ManagementStrings.Unlimited().
                return DownloadLimit == null ? 
                    Ralsalia.Common.ManagementStrings.Unlimited()
                    : DownloadLimit.Value.ToString(CultureInfo.InvariantCulture);
            }
        }

        public String UploadLimitPresentation
        {
            get
            {
                return UploadLimit == null ? 
                    Ralsalia.Common.ManagementStrings.Unlimited()
                    : UploadLimit.Value.ToString(CultureInfo.InvariantCulture);
            }
        }

        public virtual String Type { get { return !String.IsNullOrEmpty(Site) ? RuleType.Site.ToString() : RuleType.Subnet.ToString(); } }
        public virtual String Rule { get { return !String.IsNullOrEmpty(Site) ? Site : SubnetMaskV4; } }

        protected override void AddLimitInfo(StringBuilder sb)
        {
            base.AddLimitInfo(sb);
            // The leading ", " joins onto the base's last field, DaysOfWeek, inside the brackets
            // that ToString adds.
            sb.Append(", UploadRate Kbps: " + uploadRateKbps + ", ");
            sb.Append("DownloadRate Kbps: " + downloadRateKbps + ", ");
        }
    }
}
