using System.Runtime.Serialization;

namespace Ralsalia.Common.StatisticsInfrastructure
{
    /// <summary>
    /// A node statistics are kept for (a server, a volume, ...), under its parent; EntityType holds
    /// a MetricEntityTypes value.
    /// </summary>
    [DataContract]
    public class StatisticEntity
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public long ParentId { get; set; }

        [DataMember]
        public short EntityType { get; set; }
    }
}
