namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// The Active Setup handling of the service, as IFileRegistry hands it out.
    /// </summary>
    public interface IActiveSetupLogic
    {
    }
}
