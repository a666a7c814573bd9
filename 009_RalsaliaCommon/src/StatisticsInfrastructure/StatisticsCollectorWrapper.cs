/*
 * Carries a page of statistic values in a serializable data contract, together with a flag that
 * tells whether another page follows. The error constructor replaces the data with a single marker
 * entry that holds the error code.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Ralsalia.Common.StatisticsInfrastructure
{
    [DataContract]
    public class StatisticsCollectorWrapper
    {
        [DataMember]
        public List<StatisticsCollectorInfo> statistics;

        [DataMember]
        public bool isNextPageAvailable;

        public StatisticsCollectorWrapper(string errorCode)
        {
            // In the marker entry, perspective, entity and metric are -1, the value is 0 and the
            // timestamp is DateTime.MinValue, so only ErrorCode carries information.
            statistics = new List<StatisticsCollectorInfo>()
            {
                new StatisticsCollectorInfo(-1,-1,-1,0,default(DateTime),errorCode)
            };       
            isNextPageAvailable = false;
        }
        public StatisticsCollectorWrapper(List<StatisticsCollectorInfo> stats, bool nextPage)
        {
            // Keeps the caller's list itself, not a copy.
            statistics = stats;
            isNextPageAvailable = nextPage;
        }
    }

    [DataContract]
    public class StatisticsCollectorInfo
    {
        [DataMember]
        public long PerspectiveId { get; set; }
        [DataMember]
        public long EntityId { get; set; }
        [DataMember]
        public int Metric { get; set; }
        [DataMember]
        public double Value { get; set; }
        [DataMember]
        public DateTime TimeStamp { get; set; }
        [DataMember]
        public string ErrorCode { get; set; }

        public StatisticsCollectorInfo(long perspectiveId, long entityId, int metric, double value, DateTime timeStamp, string errorCode)
        {
            PerspectiveId = perspectiveId;
            EntityId = entityId;
            Metric = metric;
            Value = value;
            TimeStamp = timeStamp;
            ErrorCode = errorCode;
        }

        public override string ToString()
        {
            // Fields appear in constructor order, separated by commas; Value and TimeStamp use the
            // current culture's formatting.
            return String.Format("{0},{1},{2},{3},{4},{5}", PerspectiveId, EntityId, Metric, Value, TimeStamp, ErrorCode);
        }
    }
}
