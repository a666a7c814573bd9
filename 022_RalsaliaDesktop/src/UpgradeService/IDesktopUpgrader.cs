namespace Ralsalia.Desktop.UpgradeService
{
    /// <summary>
    /// The desktop upgrader instance that the world creates and hands out.
    /// </summary>
    public interface IDesktopUpgrader
    {
    }
}
