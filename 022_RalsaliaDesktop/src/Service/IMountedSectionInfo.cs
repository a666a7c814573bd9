namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// A section mounted for one session.
    /// </summary>
    public interface IMountedSectionInfo
    {
    }
}
