namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Decides the base folder set, as IFileRegistry hands it out.
    /// </summary>
    public interface IBaseFolderSetDecider
    {
    }
}
