namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// The WMI access of the service, as IFileRegistry hands it out.
    /// </summary>
    public interface IWmiWrapper
    {
    }
}
