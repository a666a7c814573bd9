namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// The mitigations of the service, as IFileRegistry hands them out.
    /// </summary>
    public interface IMitigator
    {
    }
}
