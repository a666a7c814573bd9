/*
 * String constants naming kinds of assignment, mirrored for base layers and app layers; each value
 * equals its identifier, and Others alone lacks [StringMember].
 */
using DocAttributes;
namespace Web.Management.MirageApi.Types
{
    [Since("5.5.0"), EnumToString]
    public class AssignmentType
    {
        /// <summary>
        /// Base-layer group; the app-layer twins below differ only by AppLayer in place of
        /// BaseLayer.
        /// </summary>
        [StringMember] public const string AssignBaseLayer = "AssignBaseLayer";
        [StringMember] public const string RemoveBaseLayer = "RemoveBaseLayer";
        [StringMember] public const string MigrationBaseLayer = "MigrationBaseLayer";
        [StringMember] public const string DeviceProvisioningBaseLayer = "DeviceProvisioningBaseLayer";
        /// <summary>
        /// DownloadOnly leads in these two names but trails in MigrationBaseLayerDownloadOnly, so a
        /// value cannot be built by adding a prefix or suffix to another one; compare against the
        /// constants themselves.
        /// </summary>
        [StringMember] public const string DownloadOnlyBaseLayer = "DownloadOnlyBaseLayer";
        [StringMember] public const string DownloadOnlyRemoveBaseLayer = "DownloadOnlyRemoveBaseLayer";
        [StringMember] public const string MigrationBaseLayerDownloadOnly = "MigrationBaseLayerDownloadOnly";


        [StringMember] public const string AssignAppLayer = "AssignAppLayer";
        [StringMember] public const string RemoveAppLayer = "RemoveAppLayer";
        [StringMember] public const string MigrationAppLayer = "MigrationAppLayer";
        [StringMember] public const string DeviceProvisioningAppLayer = "DeviceProvisioningAppLayer";
        [StringMember] public const string DownloadOnlyAppLayer = "DownloadOnlyAppLayer";
        [StringMember] public const string DownloadOnlyRemoveAppLayer = "DownloadOnlyRemoveAppLayer";
        [StringMember] public const string MigrationAppLayerDownloadOnly = "MigrationAppLayerDownloadOnly";

        /// <summary>
        /// Device provisioning download-only variants, with DownloadOnly as a suffix like the
        /// migration ones.
        /// </summary>
        [StringMember] public const string DeviceProvisioningBaseLayerDownloadOnly =
            "DeviceProvisioningBaseLayerDownloadOnly";

        [StringMember] public const string DeviceProvisioningAppLayerDownloadOnly =
            "DeviceProvisioningAppLayerDownloadOnly";

        public const string Others = "Others";
    }
}
