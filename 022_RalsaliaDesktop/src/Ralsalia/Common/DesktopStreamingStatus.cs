namespace Ralsalia.Common
{
    /// <summary>
    /// The pending streaming requests that the service reports to the tray.
    /// </summary>
    public class DesktopStreamingStatus
    {
    }
}
