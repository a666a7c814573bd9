namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// The index of changed files, as IFileRegistry hands it out.
    /// </summary>
    public interface IChangedIndex
    {
    }
}
