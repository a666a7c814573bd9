namespace Ralsalia.Server.Common.Entities
{
    /// <summary>
    /// The share of a bandwidth rule that one server currently takes, per direction (0 incoming,
    /// 1 outgoing). Every server has one row per rule and direction.
    /// </summary>
    public class SubnetBandwidthAllocation
    {
        public virtual long Id { get; set; }

        public virtual int RuleId { get; set; }

        public virtual int ServerId { get; set; }

        public virtual int Direction { get; set; }

        /// <summary>
        /// In kbps.
        /// </summary>
        public virtual double CurrentAllocation { get; set; }
    }
}
