namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// The local command handling of the service, as IFileRegistry hands it out.
    /// </summary>
    public interface ILocalCommandLogic
    {
    }
}
