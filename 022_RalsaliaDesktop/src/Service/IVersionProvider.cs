namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// The product version source, as IFileRegistry hands it out.
    /// </summary>
    public interface IVersionProvider
    {
    }
}
