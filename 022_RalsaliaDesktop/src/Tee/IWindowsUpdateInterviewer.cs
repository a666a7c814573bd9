/*
 * Three bool questions about pending Windows update and reboot state.
 */
namespace Ralsalia.Desktop.Tee
{
    public interface IWindowsUpdateInterviewer
    {
        bool IsPendingComponentReboot();
        bool HavePendingRegistryRenames();
        bool HaveDownloadedNotInstalledUpdates();
    }
}
