namespace Ralsalia.Common
{
    public enum PerformanceCountersCategoryType
    {
        Server,
        Management,
        Obsolete,
    };
}
