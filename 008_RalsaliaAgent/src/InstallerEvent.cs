/*
 * Lists installer events, with installation failure as the only value.
 */
namespace Ralsalia.Agent
{
    public enum InstallerEvent
    {
        InstallationFailure
    }
}
