using Ralsalia.Server.Common.Enums;

namespace Ralsalia.Server.Common.Entities
{
    /// <summary>
    /// The share of a bandwidth rule that one server currently takes, per direction (incoming or
    /// outgoing). Every server has one row per rule and direction.
    /// </summary>
    public class SubnetBandwidthAllocation
    {
        public virtual long Id { get; set; }

        public virtual int RuleId { get; set; }

        public virtual int ServerId { get; set; }

        public virtual LinkDirection Direction { get; set; }

        /// <summary>
        /// The throughput last measured for the rule on this server, in allocation units.
        /// </summary>
        public virtual long? LastAverageUsage { get; set; }

        /// <summary>
        /// The demand the allocation logic weighs this server's share by.
        /// </summary>
        public virtual long? CurrentLogicDemand { get; set; }

        /// <summary>
        /// In kbps.
        /// </summary>
        public virtual double? CurrentAllocation { get; set; }
    }
}
