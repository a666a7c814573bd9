namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// The outcome of one domain join step: done, worth another try, or failed for good.
    /// </summary>
    public enum AttemptResult
    {
        CompletedSuccessfully,
        Retry,
        NonRetriableFailure
    }
}
