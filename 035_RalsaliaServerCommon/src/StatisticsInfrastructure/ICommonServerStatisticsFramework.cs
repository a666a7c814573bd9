/*
 * Statistics framework for the common server, holding one shared store and one store per volume,
 * keyed by long volume id. The AtVolume methods record time spans, discrete values and sparse
 * values against a given volume id, while collection, pruning and entity listing cover the
 * framework as a whole.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.StatisticsInfrastructure;
using Ralsalia.Common.StatisticsInfrastructure.MetricStore;

namespace Ralsalia.Server.Common.StatisticsInfrastructure
{
    public interface ICommonServerStatisticsFramework : IStatisticsFramework, IDisposable
    {
        IStatisticStore CommonServerStatisticStore { get; }

        /// <summary>
        /// The keys are the same long volume ids the AtVolume methods take.
        /// </summary>
        Dictionary<long, IStatisticStore> VolumeStatisticStores { get; }

        /// <summary>
        /// Start and end are separate calls, so each time span needs a matching pair for the same
        /// metric and volume.
        /// </summary>
        void AddTimeSpanStartAtVolume(MetricType metric, long volumeId);
        void AddTimeSpanEndAtVolume(MetricType metric, long volumeId);
        void AddDiscreteStatisticAtVolume(MetricType metric, double value, long volumeId);
        /// <summary>
        /// Change and Increment differ: the first passes a new value and the second an amount to
        /// add.
        /// </summary>
        void ChangeSparseStatisticAtVolume(MetricType metric, double value, long volumeId);
        void IncrementSparseStatisticAtVolume(MetricType metric, double value, long volumeId);

        StatisticsCollectorWrapper CollectStatistics(int pageSize);
        StatisticsCollectorWrapper CollectStatistics(int pageSize, DateTime timeStamp);

        /// <summary>
        /// Returns a string here, while ICollectableStatisticDAL.PruneStatistics returns an int.
        /// </summary>
        string PruneStatistics(DateTime timeStamp);

        StatisticEntityMap CollectEntities();
    }
}
