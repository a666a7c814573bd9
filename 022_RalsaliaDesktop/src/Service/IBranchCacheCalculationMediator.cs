namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// The branch cache calculation requests, as IFileRegistry hands them out.
    /// </summary>
    public interface IBranchCacheCalculationMediator
    {
    }
}
