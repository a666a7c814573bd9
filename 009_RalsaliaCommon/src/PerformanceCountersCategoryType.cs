namespace Ralsalia.Common
{
    public enum PerformanceCountersCategoryType
    {
        Server,
        Management,
        Obsolete,
        // No category chosen (the counter installation tool's starting value)
        Undefined,
    };
}
