namespace Ralsalia.Server.Tools.DiffFileAnalayzer
{
    /// <summary>
    /// Statistics of how a diff file changes across the CVD's snapshots.
    /// </summary>
    public interface IDiffFileHeaderAnalyzer
    {
        StatisticOfDiffFileStruct GetStatsOfDiffFile();
    }
}
