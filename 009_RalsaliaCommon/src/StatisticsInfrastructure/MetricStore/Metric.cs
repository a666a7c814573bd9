/*
 * Declares metric identifiers and their units and kinds, plus lookups for a metric's configuration
 * and the set of valid metrics. MetricType packs entity and statistic kind into one number through
 * fixed range bases, and StatisticType names the same three kinds.
 */
using System;
using System.Collections.Generic;

namespace Ralsalia.Common.StatisticsInfrastructure.MetricStore
{
    /// <summary>
    /// Backed by short, so every value must fit in 16 bits.
    /// </summary>
    public enum MetricEntityTypes : short
    {
        None = 0,
        Server = 1,
        Management = 2,
        Volume = 3,
        Desktop = 4
    }

    // Enum values are encoded. No changes without full understanding of implications.
    public enum MetricType
    {
        /// <summary>
        /// The range members are bases: each named metric is one of them plus a small offset. For
        /// example, ServerDbLatency is 5000 + 1 = 5001. The value alone therefore shows the entity
        /// (server, volume or desktop) and the kind (timespan, discrete or sparse).
        /// </summary>
        SERVER_TIMESPAN_RANGE = 1000,
        SERVER_DISCRETE_RANGE = 5000,
        SERVER_SPARSE_RANGE   = 10000,
        VOLUME_TIMESPAN_RANGE = 20000,
        VOLUME_DISCRETE_RANGE = 25000,
        VOLUME_SPARSE_RANGE   = 30000,
        DESKTOP_TIMESPAN_RANGE = 35000,
        DESKTOP_DISCRETE_RANGE = 40000,
        DESKTOP_SPARSE_RANGE   = 45000,

        /// <summary>
        /// Offsets start again at 1 in each range. A new metric takes the next free offset in its
        /// range: after TotalUnprotectedCVDs (10000 + 15 = 10015), the next server sparse metric
        /// would be 10016.
        /// </summary>
        ServerDbThrottling              = SERVER_TIMESPAN_RANGE +    1,
        VolumeStorageThrottling         = VOLUME_TIMESPAN_RANGE +    1,
        VolumeUnmounted                 = VOLUME_TIMESPAN_RANGE +    2,
        
        ServerDbLatency                 = SERVER_DISCRETE_RANGE +    1,
        ServerBackpressureUsedMemory    = SERVER_DISCRETE_RANGE +    2,
        ServerBackpressureAvailableMemory = SERVER_DISCRETE_RANGE +    3,

        VolumeStorageLatency            = VOLUME_DISCRETE_RANGE +    1,

        ServerUptime                    = SERVER_SPARSE_RANGE +    1,
        ServerConnectedClients          = SERVER_SPARSE_RANGE +    2,
        ServerCpuUsage                  = SERVER_SPARSE_RANGE +    3,
        ServerMemoryUsage               = SERVER_SPARSE_RANGE +    4,
        ServerMemoryTotal               = SERVER_SPARSE_RANGE +    5,
        ServerMemoryPercent             = SERVER_SPARSE_RANGE +    6,
        ServerCentralizingCVDs          = SERVER_SPARSE_RANGE +    7,
        ServerSteadyStateCVDs           = SERVER_SPARSE_RANGE +    8,
        ServerActiveUploads             = SERVER_SPARSE_RANGE +    9,
        ServerActiveDownloads           = SERVER_SPARSE_RANGE +   10,
        ServerNetworkSendThroughput     = SERVER_SPARSE_RANGE +   11,
        ServerNetworkReceiveThroughput  = SERVER_SPARSE_RANGE +   12,
        ServerFailedUploadEvents        = SERVER_SPARSE_RANGE +   13,
        TotalActiveCVDs                 = SERVER_SPARSE_RANGE +   14,
        TotalUnprotectedCVDs            = SERVER_SPARSE_RANGE +   15,

        /// <summary>
        /// VolumeCapacity is 30000 + 1 = 30001, and the volume sparse offsets run up to 10, giving
        /// VolumeSISInconsistencyEvents = 30010.
        /// </summary>
        VolumeCapacity                  = VOLUME_SPARSE_RANGE +    1,
        VolumeFreeSpace                 = VOLUME_SPARSE_RANGE +    2,
        VolumeFreeSpacePercent          = VOLUME_SPARSE_RANGE +    3,
        VolumeActiveCVDs                = VOLUME_SPARSE_RANGE +    4,
        VolumeCentralizingCVDs          = VOLUME_SPARSE_RANGE +    5,
        VolumeSteadyStateCVDs           = VOLUME_SPARSE_RANGE +    6,
        VolumeReadThroughput            = VOLUME_SPARSE_RANGE +    7,
        VolumeWriteThroughput           = VOLUME_SPARSE_RANGE +    8,
        VolumeDisconnectEvents          = VOLUME_SPARSE_RANGE +    9,
        VolumeSISInconsistencyEvents    = VOLUME_SPARSE_RANGE +   10
    }

    /// <summary>
    /// The values are implicit, from msec = 0 to min = 8.
    /// </summary>
    public enum MetricUnits
    {
        msec,
        MB,
        GB,
        Day,
        Number,
        Percent,
        sec,
        Bytes,
        min
    }

    /// <summary>
    /// One member for each of the three range kinds in MetricType: TimeSpan, Discrete and Sparse.
    /// </summary>
    public enum StatisticType
    {
        TimeSpanStatistic,
        DiscreteStatistic,
        SparseStatistic
    }

    #region Interfaces

    public interface IMetricConfigStore
    {
        MetricConfig GetMetricInfo(MetricType type);
    }

    // Serves as statistics metric dictionary
    public interface IMetricStore
    {
        /// <summary>
        /// Limited to one StatisticType, whereas GetAllValidMetrics spans all three.
        /// </summary>
        IEnumerable<MetricType> GetValidMetrics(StatisticType type);

        IEnumerable<MetricType> GetAllValidMetrics();
    }

    #endregion
}
