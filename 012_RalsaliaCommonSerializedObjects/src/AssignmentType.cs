/*
 * Describes an assignment as a set of bit flags. One bit gives the layer kind (BaseLayer or
 * AppLayer) and one gives the action (AssignLayer or RemoveLayer), and DownloadOnly,
 * DeviceProvisioning and Migration are optional modifier bits. Named composites spell out the
 * usual mixes, and UpdateIfNeeded and UpdateDefault sit above them at 0x80 and 0x100.
 */
using System;

namespace Ralsalia.Common.SerializedObjects
{
    [Serializable]
    [Flags]
    public enum AssignmentType
    {
        /// <summary>
        /// None is zero, so HasFlag(None) is true for every value; test for it with equality
        /// instead.
        /// </summary>
        None = 0,
        BaseLayer = 0x01,
        AppLayer = 0x02,
        AssignLayer = 0x04,
        RemoveLayer = 0x08,
        DownloadOnly = 0x10,

        DeviceProvisioning = 0x20,
        Migration = 0x40,
        
        // Composite:
        AssignBaseLayer = BaseLayer | AssignLayer,
        /// <summary>
        /// Each composite is the OR of its parts; RemoveBaseLayer is 0x01 | 0x08 = 0x09.
        /// </summary>
        RemoveBaseLayer = BaseLayer | RemoveLayer,

        MigrationBaseLayer = BaseLayer | AssignLayer | Migration,
        DeviceProvisioningBaseLayer = BaseLayer | AssignLayer | DeviceProvisioning,
        DownloadOnlyBaseLayer = BaseLayer | AssignLayer | DownloadOnly,
        DownloadOnlyRemoveBaseLayer = BaseLayer | RemoveLayer | DownloadOnly,

        /// <summary>
        /// Four bits combine here: 0x01 | 0x04 | 0x40 | 0x10 = 0x55.
        /// </summary>
        MigrationBaseLayerDownloadOnly = BaseLayer | AssignLayer | Migration | DownloadOnly,

        AssignAppLayer = AppLayer | AssignLayer,
        RemoveAppLayer = AppLayer | RemoveLayer,
        MigrationAppLayer = AppLayer | AssignLayer | Migration,
        DeviceProvisioningAppLayer = AppLayer | AssignLayer | DeviceProvisioning,
        DownloadOnlyAppLayer = AppLayer | AssignLayer | DownloadOnly,
        DownloadOnlyRemoveAppLayer = AppLayer | RemoveLayer | DownloadOnly,

        MigrationAppLayerDownloadOnly = AppLayer | AssignLayer | Migration | DownloadOnly,

        DeviceProvisioningBaseLayerDownloadOnly = BaseLayer | AssignLayer | DeviceProvisioning | DownloadOnly,
        DeviceProvisioningAppLayerDownloadOnly = AppLayer | AssignLayer | DeviceProvisioning | DownloadOnly,

        /// <summary>
        /// Apply flags a download only assignment carries: update the layer when needed, or
        /// update it by default.
        /// </summary>
        UpdateIfNeeded = 0x80,
        /// <summary>
        /// Neither update bit is in any composite, so an assignment carrying one no longer equals
        /// its composite name and must be tested by masking.
        /// </summary>
        UpdateDefault = 0x100
    }
}
