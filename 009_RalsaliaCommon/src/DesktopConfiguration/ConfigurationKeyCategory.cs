/*
 * Groups desktop configuration keys by area. Performance is pinned to 0 and later members take
 * consecutive values, so inserting a member mid-list shifts the numbers of all the members after
 * it.
 */
namespace Ralsalia.Common.DesktopConfiguration
{
    public enum ConfigurationKeyCategory
    {
        Performance = 0,
        Logging,
        Upload,
        UserExperience,
        Streaming,
        Connection,
        Internal,
        PostScripts,
        VSS,
        PlugAndPlay,
        LayeringInternal,
        DomainJoin,
        MigrationAndProvisioning,
        Power,
        EFS,
        Experimental,
        VMwareFlex,
        BareMetal,
        TrustPoint
    }
}
