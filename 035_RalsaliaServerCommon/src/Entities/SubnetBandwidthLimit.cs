namespace Ralsalia.Server.Common.Entities
{
    /// <summary>
    /// A bandwidth limit rule for a subnet (SubnetMaskV4, as NetUtils encodes it) or a site, with
    /// an optional time window. Two rules are the same rule when they apply to the same place at
    /// the same times; Equals and GetHashCode compare exactly that, not the limits themselves, so
    /// an update finds the stored rule and changes only its limits.
    /// </summary>
    public class SubnetBandwidthLimit
    {
        public virtual int Id { get; set; }

        public virtual long? SubnetMaskV4 { get; set; }

        public virtual string Site { get; set; }

        /// <summary>
        /// In kbps; null leaves the direction unrestricted.
        /// </summary>
        public virtual long? DownloadLimit { get; set; }

        public virtual long? UploadLimit { get; set; }

        public virtual string StartTime { get; set; }

        public virtual string EndTime { get; set; }

        public virtual byte DaysOfWeek { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as SubnetBandwidthLimit;
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            return SubnetMaskV4 == other.SubnetMaskV4 && string.Equals(Site, other.Site) &&
                   string.Equals(StartTime, other.StartTime) && string.Equals(EndTime, other.EndTime) &&
                   DaysOfWeek == other.DaysOfWeek;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int result = SubnetMaskV4.GetHashCode();
                result = (result * 397) ^ (Site != null ? Site.GetHashCode() : 0);
                result = (result * 397) ^ (StartTime != null ? StartTime.GetHashCode() : 0);
                result = (result * 397) ^ (EndTime != null ? EndTime.GetHashCode() : 0);
                result = (result * 397) ^ DaysOfWeek;
                return result;
            }
        }

        public override string ToString()
        {
            return string.Format("[subnet={0},site={1},download={2},upload={3},time={4}-{5},days={6}]", SubnetMaskV4, Site,
                                 DownloadLimit, UploadLimit, StartTime, EndTime, DaysOfWeek);
        }
    }
}
