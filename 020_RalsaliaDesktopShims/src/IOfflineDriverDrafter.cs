namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// Gathers driver store requests for an offline image and carries them out in one Run.
    /// </summary>
    public interface IOfflineDriverDrafter
    {
        void InstallDriverPackage(string infPath, bool isInbox);
        void UninstallDriverPackage(string infPath, bool isInbox);
        void PublishInboxDriver(string infPath);
        void UnpublishInboxDriver(string infPath);
        void Run();
    }
}
