using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Ralsalia.Common;

namespace Ralsalia.Management.Common
{
    [Serializable()]
    [XmlRoot(Namespace = "", IsNullable = false), XmlType(AnonymousType = true)]
    public class SubnetBandwidthLimitInfo
    {
        /// <summary>
        /// The pattern is wrapped in .* on both sides, so a site name holding even one listed
        /// character matches and is rejected: "Main Office" fails on the space and "HQ.East" on the
        /// period, while "HQ-East" passes because the hyphen is not in the set.
        /// </summary>
        private static Regex InvalidSiteNameRegex = new Regex(@".*[,~:!@#$%^&'.(){}_ |\[\];<>=?""`+\/\\*]+.*", RegexOptions.Compiled);

        private String subnetMaskV4;
        private String site;
        private long? downloadLimitKbps;
        private long? uploadLimitKbps;
        private String startTime;
        private String endTime;
        private String daysOfWeek;
        /// <summary>
        /// IsValid accepts this exact string as a subnet without handing it to
        /// NetUtils.CreateSubnetMaskV4.
        /// </summary>
        public const String GlobalSubnetMaskV4 = "0.0.0.0/0";

        public SubnetBandwidthLimitInfo()
        {
        }

        public bool IsValid
        {
            get
            {
                // A fully unset rule counts as valid. The test uses null, so an empty string in
                // any field sends the rule on to the checks below, where for example Site "" with
                // no subnet fails.
                if ((site == null && subnetMaskV4 == null && !downloadLimitKbps.HasValue && !uploadLimitKbps.HasValue && startTime == null && endTime == null && daysOfWeek == null))
                {
                    return true;
                }

                // only one of the fields: global, subnet, site
                if (String.IsNullOrEmpty(site) && String.IsNullOrEmpty(subnetMaskV4) || !String.IsNullOrEmpty(site) && !String.IsNullOrEmpty(subnetMaskV4))
                {
                    return false;
                }

                // Only negative caps are rejected. Zero passes, and a null cap is never
                // range-checked (the derived class shows it as Unlimited).
                if (downloadLimitKbps.HasValue && downloadLimitKbps < 0)
                {
                    return false;
                }

                if (uploadLimitKbps.HasValue && uploadLimitKbps < 0)
                {
                    return false;
                }

                // Any subnet other than the global constant must parse through
                // NetUtils.CreateSubnetMaskV4, and a null result fails the rule.
                if (subnetMaskV4 != null && !GlobalSubnetMaskV4.Equals(subnetMaskV4) && !NetUtils.CreateSubnetMaskV4(subnetMaskV4).HasValue)
                {
                    return false;
                }

                if (site != null && IsInvalidSiteName(site))
                {
                    return false;
                }

                // Schedule checks run only after the target and limits pass, so a rule with two
                // targets is reported invalid without its times being parsed.
                if (!TimeConstraintsValid())
                {
                    return false;
                }

                if(!DaysOfWeekValid())
                {
                    return false;
                }

                return true;
            }
        }

        private bool DaysOfWeekValid()
        {
            // A null days string passes with no check; anything else must be accepted by
            // DaysOfWeekUtility.IsValidDaysOfWeek.
            if (daysOfWeek != null && !Ralsalia.Common.Time.DaysOfWeekUtility.IsValidDaysOfWeek(daysOfWeek))
                return false;
            return true;
        }

        /// <summary>
        /// Runs three steps: an unset window passes, otherwise both strings must parse, and then
        /// the start must not come after the end. A window with only one time set is not treated as
        /// empty, so both values still go to IsValidTimeString.
        /// </summary>
        private bool TimeConstraintsValid()
        {
            if (BothTimeValuesAreEmpty())
            {
                return true;
            }
            if (!BothTimeValuesAreValid())
            {
                return false;
            }
            if (!EndTimeAfterStartTime())
            {
                return false;
            }
            return true;
        }

        private bool BothTimeValuesAreEmpty()
        {
            // Only matching pairs count as empty: start "" with end null is neither case and goes
            // on to the parsing step.
            return (startTime == "" && endTime == "") || (startTime == null && endTime == null);
        }

        private bool BothTimeValuesAreValid()
        {
            if (!Ralsalia.Common.Time.TimeUtils.IsValidTimeString(startTime))
            {
                return false;
            }
            if (!Ralsalia.Common.Time.TimeUtils.IsValidTimeString(endTime))
            {
                return false;
            }
            return true;
        }

        private bool EndTimeAfterStartTime()
        {
            // Identical strings skip the conversion and pass, so a zero-length window is allowed.
            // A start that converts to a later DateTime than the end, such as a window wrapping
            // past midnight, fails.
            if ((startTime != endTime) && (Ralsalia.Common.Time.TimeUtils.ToDateTime(startTime) > Ralsalia.Common.Time.TimeUtils.ToDateTime(endTime)))
            {
                return false;
            }
            return true;
        }
        public bool IsEmpty
        {
            get
            {
                // Uses the same all-null test as the first check in IsValid, so an empty instance
                // is also a valid one.
                return site == null && subnetMaskV4 == null && !downloadLimitKbps.HasValue && !uploadLimitKbps.HasValue && startTime == null && endTime == null && daysOfWeek == null;
            }
        }

        private bool IsInvalidSiteName(String site)
        {
            return InvalidSiteNameRegex.IsMatch(site);
        }

        /// <summary>
        /// Days of week given as a string are stored unchanged and are checked only when IsValid
        /// runs.
        /// </summary>
        public SubnetBandwidthLimitInfo(String subnetMaskV4, String site, long? downloadLimitKbps, long? uploadLimitKbps, String startTime, String endTime, String daysOfWeek)
        {
            InitializeBasicLimitInfo(subnetMaskV4, site, downloadLimitKbps, uploadLimitKbps);
            InitializeTimeLimitInfo(startTime, endTime, daysOfWeek);
        }

        /// <summary>
        /// Works like the string overload, but the byte is first turned into string form by
        /// DaysOfWeekUtility.ToDaysOfWeekString, since only the string is stored.
        /// </summary>
        public SubnetBandwidthLimitInfo(String subnetMaskV4, String site, long? downloadLimitKbps, long? uploadLimitKbps, String startTime, String endTime, byte daysOfWeek)
        {
            InitializeBasicLimitInfo(subnetMaskV4, site, downloadLimitKbps, uploadLimitKbps);
            InitializeTimeLimitInfo(startTime,endTime,Ralsalia.Common.Time.DaysOfWeekUtility.ToDaysOfWeekString(daysOfWeek));
            
        }

        /// <summary>
        /// Public, so it can reset target and limits on an existing instance while the time window
        /// and days stay as they were.
        /// </summary>
        public void InitializeBasicLimitInfo(String subnetMaskV4, String site, long? downloadLimitKbps, long? uploadLimitKbps)
        {
            this.subnetMaskV4 = subnetMaskV4;
            this.site = site;
            this.downloadLimitKbps = downloadLimitKbps;
            this.uploadLimitKbps = uploadLimitKbps;
        }

        private void InitializeTimeLimitInfo(String startTime, String endTime,string daysOfWeek)
        {
            this.startTime = startTime;
            this.endTime = endTime;
            this.daysOfWeek = daysOfWeek;
        }

        /// <summary>
        /// Each property below is virtual and is serialized as an unqualified XML element named
        /// after the property.
        /// </summary>
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public virtual String SubnetMaskV4
        {
            get { return subnetMaskV4; }
            set { subnetMaskV4 = value; }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public virtual String Site
        {
            get { return site; }
            set { site = value; }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public virtual long? DownloadLimit
        {
            get { return downloadLimitKbps; }
            set { downloadLimitKbps = value; }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public virtual long? UploadLimit
        {
            get { return uploadLimitKbps; }
            set { uploadLimitKbps = value; }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public virtual String StartTime
        {
            get { return startTime; }
            set { startTime = value; }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public virtual String EndTime
        {
            get { return endTime; }
            set { endTime = value; }
        }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public virtual String DaysOfWeek
        {
            get { return daysOfWeek; }
            set { daysOfWeek = value; }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("[");
            AddLimitInfo(sb);
            sb.Append("]");
            return sb.ToString();
        }

        /// <summary>
        /// Null strings and null limits concatenate as empty text, so an unset field prints as e.g.
        /// "Site: , ". Derived classes override this to append their own fields after these.
        /// </summary>
        protected virtual void AddLimitInfo(StringBuilder sb)
        {
            sb.Append("Subnet: " + subnetMaskV4 + ", ");
            sb.Append("Site: " + Site + ", ");
            sb.Append("UploadLimit: " + UploadLimit + ", ");
            sb.Append("DownloadLimit: " + DownloadLimit + ", ");
            sb.Append("StartTime: " + startTime + ", ");
            sb.Append("EndTime: " + endTime + ", ");
            sb.Append("DaysOfWeek: " + daysOfWeek);
        }

        /// <summary>
        /// Compares target and schedule strings ordinally. DownloadLimit and UploadLimit are
        /// ignored, so two rules that differ only in their caps are equal.
        /// </summary>
        protected bool Equals(SubnetBandwidthLimitInfo other)
        {
            return string.Equals(subnetMaskV4, other.subnetMaskV4)
                        && string.Equals(site, other.site)
                        && string.Equals(startTime, other.startTime)
                        && string.Equals(endTime, other.endTime)
                        && string.Equals(daysOfWeek, other.daysOfWeek);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires the exact same runtime type, so a base instance never equals a
            // SubnetBandwidthLimitInfoWithUsage with identical fields.
            if (obj.GetType() != this.GetType()) return false;
            return Equals((SubnetBandwidthLimitInfo)obj);
        }

        /// <summary>
        /// Hashes the same five fields that Equals compares, so equal rules hash alike. unchecked
        /// lets the multiply-by-397 steps wrap on overflow even in a checked build.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int result = (subnetMaskV4 != null ? subnetMaskV4.GetHashCode() * 397 : 0);
                result = (result*397) ^ (site != null ? site.GetHashCode() : 0);
                result = (result*397) ^ (startTime!= null? startTime.GetHashCode(): 0);
                result = (result*397) ^ (endTime != null ? endTime.GetHashCode() : 0);
                result = (result * 397) ^ (daysOfWeek != null ? daysOfWeek.GetHashCode() : 0);
                return result;
            }
        }
    }
}
