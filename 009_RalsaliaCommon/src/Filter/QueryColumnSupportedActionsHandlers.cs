namespace Ralsalia.Common.Filter
{
    /// <summary>
    /// The columns that the server's query filters serve and that had no handler: device columns,
    /// a few desktop (CVD) and transaction columns, the alarm id and the restriction password salt.
    /// As elsewhere, the base handler alone fixes which operators a column offers; it follows the
    /// kind of value the column's query filter compares (text, number, date, yes/no, a display enum
    /// or an image version), and the matching desktop column's handler where there is one.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.CONTAINER_MACHINE_NAME)]
    public class ContainerMachineNameSupportedActionsHandler : StringSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CONTAINER_USERNAME)]
    public class ContainerUsernameSupportedActionsHandler : StringSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CONTAINER_VENDOR)]
    public class ContainerVendorSupportedActionsHandler : StringSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CONTAINER_MODEL)]
    public class ContainerModelSupportedActionsHandler : StringSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CONTAINER_VERSION)]
    public class ContainerVersionSupportedActionsHandler : StringSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CONTAINER_BUILD)]
    public class ContainerBuildSupportedActionsHandler : StringSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CONTAINER_HAL)]
    public class ContainerHalSupportedActionsHandler : StringSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CONTAINER_GUID)]
    public class ContainerGuidSupportedActionsHandler : StringSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CONTAINER_AGN)]
    public class ContainerAgnSupportedActionsHandler : StringSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CONTAINER_SERVER)]
    public class ContainerServerSupportedActionsHandler : StringSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CONTAINER_IP_ADDRESS_V4)]
    public class ContainerIpAddressV4SupportedActionsHandler : StringSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CONTAINER_IDENTIFYING_NUM)]
    public class ContainerIdentifyingNumSupportedActionsHandler : StringSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CONTAINER_BIOS)]
    public class ContainerBiosSupportedActionsHandler : StringSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CONTAINER_BIOS_VER)]
    public class ContainerBiosVerSupportedActionsHandler : StringSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CONTAINER_BIOS_MAN)]
    public class ContainerBiosManSupportedActionsHandler : StringSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CONTAINER_BIOS_DESC)]
    public class ContainerBiosDescSupportedActionsHandler : StringSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CONTAINER_BIOS_NAME)]
    public class ContainerBiosNameSupportedActionsHandler : StringSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CONTAINER_BIOS_CAP)]
    public class ContainerBiosCapSupportedActionsHandler : StringSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CONTAINER_BRANCH_REFLECTOR_ID)]
    public class ContainerBranchReflectorIdSupportedActionsHandler : StringSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CONTAINER_BRANCH_REFLECTOR_NAME)]
    public class ContainerBranchReflectorNameSupportedActionsHandler : StringSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CONTAINER_BRANCH_REFLECTOR_CACHE_LETTER)]
    public class ContainerBranchReflectorCacheLetterSupportedActionsHandler : StringSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.RVM_INSTANCE_RESTRICTION_PASSWORD_SALT)]
    public class RvmInstanceRestrictionPasswordSaltSupportedActionsHandler : StringSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.RVM_RESTRICTION_PASSWORD_SALT)]
    public class RvmRestrictionPasswordSaltSupportedActionsHandler : StringSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CONTAINER_ID)]
    public class ContainerIdSupportedActionsHandler : NumericSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CONTAINER_CVD)]
    public class ContainerCvdSupportedActionsHandler : NumericSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CONTAINER_MAX_CONNECTIONS)]
    public class ContainerMaxConnectionsSupportedActionsHandler : NumericSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CONTAINER_NET_RATE)]
    public class ContainerNetRateSupportedActionsHandler : NumericSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CONTAINER_UPLOAD_TOTAL_BYTE_COUNT)]
    public class ContainerUploadTotalByteCountSupportedActionsHandler : NumericSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CONTAINER_UPLOAD_TOTAL_BYTE_DONE)]
    public class ContainerUploadTotalByteDoneSupportedActionsHandler : NumericSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CONTAINER_DOWNLOAD_TOTAL_BYTE_COUNT)]
    public class ContainerDownloadTotalByteCountSupportedActionsHandler : NumericSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CONTAINER_BRANCH_REFLECTOR_CACHE_SIZE)]
    public class ContainerBranchReflectorCacheSizeSupportedActionsHandler : NumericSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CONTAINER_BRANCH_REFLECTOR_DOWNLOADING_CLIENTS)]
    public class ContainerBranchReflectorDownloadingClientsSupportedActionsHandler : NumericSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CONTAINER_BRANCH_REFLECTOR_WAITING_CLIENTS)]
    public class ContainerBranchReflectorWaitingClientsSupportedActionsHandler : NumericSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.ALARM_ID)]
    public class AlarmIdSupportedActionsHandler : NumericSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.SUBTRANSACTION_ID)]
    public class SubtransactionIdSupportedActionsHandler : NumericSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.SUBTRANSACTION_ACTUAL_SIZE)]
    public class SubtransactionActualSizeSupportedActionsHandler : NumericSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.TRANSACTION_SUBNET)]
    public class TransactionSubnetSupportedActionsHandler : NumericSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CVD_ACTUAL_LAYER_ID)]
    public class CvdActualLayerIdSupportedActionsHandler : MultipleNumericSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CVD_PENDING_LAYER_ID)]
    public class CvdPendingLayerIdSupportedActionsHandler : MultipleNumericSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CONTAINER_CONNECT_TIME)]
    public class ContainerConnectTimeSupportedActionsHandler : DateSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CONTAINER_ASSIGNED_SINCE_TIME)]
    public class ContainerAssignedSinceTimeSupportedActionsHandler : DateSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CONTAINER_PENDING_SINCE_TIME)]
    public class ContainerPendingSinceTimeSupportedActionsHandler : DateSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CONTAINER_REJECTED_SINCE_TIME)]
    public class ContainerRejectedSinceTimeSupportedActionsHandler : DateSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CONTAINER_CVD_IS_REFERENCE)]
    public class ContainerCvdIsReferenceSupportedActionsHandler : BoolSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CONTAINER_EXTERNAL_STATE)]
    public class ContainerExternalStateSupportedActionsHandler : BoolSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CONTAINER_OS_VERSION)]
    public class ContainerOsVersionSupportedActionsHandler : DisplayEnumSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CONTAINER_LAPTOP)]
    public class ContainerLaptopSupportedActionsHandler : DisplayEnumSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CONTAINER_PENDING_STATE)]
    public class ContainerPendingStateSupportedActionsHandler : DisplayEnumSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CVD_CONTAINER_PENDING_STATE)]
    public class CvdContainerPendingStateSupportedActionsHandler : DisplayEnumSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CONTAINER_CONNECTION_STATE)]
    public class ContainerConnectionStateSupportedActionsHandler : DisplayEnumSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CONTAINER_PROXY)]
    public class ContainerProxySupportedActionsHandler : DisplayEnumSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CONTAINER_CLIENT_STATUS)]
    public class ContainerClientStatusSupportedActionsHandler : DisplayEnumSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CVD_CONTAINER_CLIENT_STATUS)]
    public class CvdContainerClientStatusSupportedActionsHandler : DisplayEnumSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CVD_ACTUAL_BASE_IMAGE)]
    public class CvdActualBaseImageSupportedActionsHandler : ImageVersionSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CVD_PENDING_BASE_IMAGE)]
    public class CvdPendingBaseImageSupportedActionsHandler : ImageVersionSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.TRANSACTION_MACHINE_VERSION)]
    public class TransactionMachineVersionSupportedActionsHandler : ImageVersionSupportedActionsHandler { }
}
