namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Runs work as another Windows account, as IFileRegistry hands it out.
    /// </summary>
    public class Impersonator
    {
    }
}
