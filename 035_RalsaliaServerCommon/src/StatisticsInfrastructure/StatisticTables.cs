namespace Ralsalia.Server.Common.StatisticsInfrastructure
{
    /// <summary>
    /// The table of sparse statistics (a value per sample).
    /// </summary>
    public static class ISparseStatistic
    {
        public const string TableName = "StatisticSparse";
    }

    /// <summary>
    /// The table of discrete statistics (count, extremes, average and variance of samples).
    /// </summary>
    public static class IDiscreteStatistic
    {
        public const string TableName = "StatisticDiscrete";
    }

    /// <summary>
    /// The table of time span statistics (the percentage of time a state held).
    /// </summary>
    public static class ITimespanStatistic
    {
        public const string TableName = "StatisticTimespan";
    }
}
