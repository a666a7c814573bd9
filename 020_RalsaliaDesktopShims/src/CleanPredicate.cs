namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// Decides whether bus cleanup removes a device's service or filter: true means clean it.
    /// </summary>
    public delegate bool CleanPredicate(string serviceName, string classInstancePath, bool isFilter, string deviceClass);
}
