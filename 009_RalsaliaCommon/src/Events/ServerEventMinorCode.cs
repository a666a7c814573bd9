/*
 * Assigns each server-side event minor code a fixed long value, grouped into numbered ranges:
 * server codes from 10001, management codes from 20001, alarm codes from 30001 and gateway codes
 * from 40001. Within a range a few members carry explicit values, and every other member takes the
 * previous member's value plus one. So a member's value is found by counting down from the nearest
 * explicit anchor above it. Gaps appear where an anchor jumps ahead, three server names share one
 * value, and NONE sits at 999, below every range.
 */
namespace Ralsalia.Common.Events
{
    /// <summary>
    /// The long base type stores the range markers and codes as 64-bit numbers. Casting a number
    /// that matches no member still yields a value of this type, so the enum itself does not reject
    /// unknown codes.
    /// </summary>
    public enum ServerEventMinorCode : long
    {
        /// <summary>
        /// 999 is one below DESKTOP_MINOR_RANGE, so it lies outside every range declared here; no
        /// desktop code is declared in this enum beyond the marker itself.
        /// </summary>
        NONE = 999,
        /// <summary>
        /// The range markers are members too, at 1000, 10000, 20000, 30000 and 40000. Each range's
        /// first code is its marker plus one, so no code shares a value with a marker.
        /// </summary>
        DESKTOP_MINOR_RANGE = 1000,
        SERVER_MINOR_RANGE = 10000,
        MANAGEMENT_MINOR_RANGE = 20000,
        MANAGEMENT_ALARMS_MINOR_RANGE = 30000,
        GATEWAY_MINOR_RANGE = 40000,

        #region Server Ranges
        /// <summary>
        /// Counting from here gives INVALID_CHARACTERISTICS 10001 and DEVICE_REJECTED 10002, up to
        /// DEVICE_AND_CVD at 10008.
        /// </summary>
        INVALID_CHARACTERISTICS = SERVER_MINOR_RANGE + 1,
        DEVICE_REJECTED,
        DEVICE_IS_BEING_REMOVED,
        PORT_NUMBER,
        SIGNATURE,
        PATH,
        DEVICE,
        DEVICE_AND_CVD,
        /// <summary>
        /// The explicit +10 skips 10009, which no member uses; CERTIFICATE_DETAILS follows at 10011
        /// and CVD_SIZE_IS_ABOVE_THRESHOLD at 10012.
        /// </summary>
        CERTIFICATE_LOOKUP_STORE = SERVER_MINOR_RANGE + 10,
        CERTIFICATE_DETAILS,
        CVD_SIZE_IS_ABOVE_THRESHOLD,
        /// <summary>
        /// This jump leaves 10013 unused; the counted run that follows goes from
        /// DIRTY_BIT_SET_IN_HEADER at 10015 to CRITICAL_MONGO_DISK_SPACE at 10026.
        /// </summary>
        VOLUME_DISK_SPACE = SERVER_MINOR_RANGE + 14,
        DIRTY_BIT_SET_IN_HEADER,
        INCOMPATIBLE_SERVER_VER_DETAILS,
        NOT_ENOUGH_DISK_SPACE_FOR_UPSYNC,
        CVD_MAY_BE_INCONSISTENT,
        VOLUME_MAY_BE_INCONSISTENT,
        PLEASE_CONTACT_SUPPORT,
        CVD_CONSISTENCY_ERROR_DETECTED,
        DIRTY_BIT_SET_IN_HEADER_WITH_VOLUME,
        VOLUME_CONSISTENCY_ERROR_DETECTED,
        DRIVERS_USMT_CONSISTENCY_ERROR_DETECTED,
        LAYER_MAY_BE_INCONSISTENT,
        CRITICAL_MONGO_DISK_SPACE,
        /// <summary>
        /// LOW_MONGO_DISK_SPACE and NORMAL_MONGO_DISK_SPACE are set to CRITICAL_MONGO_DISK_SPACE,
        /// so all three are 10026 and compare equal. ToString on 10026 yields only one of the three
        /// names, and a switch cannot hold separate cases for them. A counted member added after
        /// these would take 10027.
        /// </summary>
        LOW_MONGO_DISK_SPACE = CRITICAL_MONGO_DISK_SPACE,
        NORMAL_MONGO_DISK_SPACE = CRITICAL_MONGO_DISK_SPACE,
        #endregion Server Ranges

        #region MANAGEMENT Ranges
        /// <summary>
        /// Management codes start at 20001; BI_VER_NOT_EXISTS takes 20002, and the next anchor
        /// skips 20003.
        /// </summary>
        INTERNAL_ERROR = MANAGEMENT_MINOR_RANGE + 1,
        BI_VER_NOT_EXISTS,
        USER_NOT_AUTHENTICATED = MANAGEMENT_MINOR_RANGE + 4,
        ERROR_LOADING,
        BI_IN_USE,
        POLICY_IN_USE,
        NO_DEVICE,
        DEVICE_IS_REJECTED,
        NO_BI,
        NO_POLICY,
        NO_CVD,
        NO_GROUP,
        DEVICE_NOT_PENDING,
        NO_TASK,
        TASK_INCOMPLETE,
        /// <summary>
        /// NO_COLLECTION is pinned at 20018, leaving 20017 unused, and NAME_TOO_LONG at 20020
        /// leaves 20019 unused.
        /// </summary>
        NO_COLLECTION = MANAGEMENT_MINOR_RANGE + 18,
        NAME_TOO_LONG = MANAGEMENT_MINOR_RANGE + 20,
        DESCRIPTION_TOO_LONG,
        NAME_EMPTY,
        /// <summary>
        /// 20024 here leaves 20023 unused; the count then runs on to BASE_IMAGE_DOESNT_EXIST at
        /// 20034.
        /// </summary>
        DEVICE_OF_CVD_IS_AUTO_SUSPENDED = MANAGEMENT_MINOR_RANGE + 24,
        GROUP_ALREADY_EXISTS,
        GROUP_NOT_FOUND,
        COLLECTION_ALREADY_EXISTS,
        POLICY_ALREADY_EXISTS,
        BASE_IMAGE_ALREADY_EXISTS,
        CAPTURE_BI_FAILED_CVD_WAS_REMOVED_BY_USER,
        CAPTURE_IN_PROGRESS,
        REMOVE_IN_PROGRESS,
        INTERNAL_ERROR_PROCESSING_ENTITY,
        BASE_IMAGE_DOESNT_EXIST,
        /// <summary>
        /// The explicit 20035 equals the value counting would give after 20034, so this anchor
        /// changes no value. Its effect is that a member added or removed above it no longer shifts
        /// NOT_REFERENCE_CVD.
        /// </summary>
        NOT_REFERENCE_CVD = MANAGEMENT_MINOR_RANGE + 35,
        /// <summary>
        /// Jumps to 20038, leaving 20036 and 20037 unused.
        /// </summary>
        POLICY_DOESNT_EXIST = MANAGEMENT_MINOR_RANGE + 38,
        NO_CVD_TO_UPGRADE_TO_POLICY = MANAGEMENT_MINOR_RANGE + 40,
        DEVICE_IS_AUTO_SUSPENDED,
        WRONG_GROUP_FORMAT_NO_DOMAIN,
        USER_DOES_NOT_BELONG,
        USER_LOCKOUT,
        CVD_EMPTY = MANAGEMENT_MINOR_RANGE + 46,
        CVD_LICENSE_CAPACITY_NUM_OBSOLETE,
        PENDING_BI_NOT_NULL = MANAGEMENT_MINOR_RANGE + 49,
        EMPTY_BI,
        ROLE_ALREADY_EXISTS,
        NO_ROLE,
        SHOULD_NOT_REMOVE_ADMIN_ROLE,
        SHOULD_NOT_EDIT_ADMIN_ROLE,
        INPUT_FORMAT_ERROR,
        REFERENCE_CVD,
        /// <summary>
        /// Jumps from REFERENCE_CVD at 20056 to 20059, leaving two values unused.
        /// </summary>
        FROM_A_TO_B = MANAGEMENT_MINOR_RANGE + 59,
        ROLLBACK_BASE_IMAGE,
        RESTORE_ABORTED = MANAGEMENT_MINOR_RANGE + 62,
        DRIVE_MISMATCH_CVD,
        BI_RULES_ALREADY_EXISTS = MANAGEMENT_MINOR_RANGE + 65,
        BI_RULES_IN_USE,
        NO_BI_RULES,
        BI_RULES_NOT_DRAFT,
        IMPORT_BI_IN_PROGRESS,
        ASSIGN_CVD_IN_PROGRESS,
        REVERT_CVD_IN_PROGRESS,
        TEST_BI_RULES_IN_PROGRESS,
        OPERATION_FAILED_ON_NUMBER_OF_ELEMENTS,
        NO_CVD_TO_UPGRADE_TO_BI,
        /// <summary>
        /// Leaves 20075 and 20076 unused; the counted run from here reaches CLONE_BI_IN_PROGRESS at
        /// 20117.
        /// </summary>
        BI_ASSIGNMENT_BLOCKED = MANAGEMENT_MINOR_RANGE + 77,
        ASSIGNMENT_OS_MISMATCH,
        VALIDATION_FAILED,
        SERVER_REGISTRATION_DETAILS,
        VOLUME_ALREADY_EXISTS,
        VOLUME_NOT_EMPTY,
        SINGLE_VOLUME = MANAGEMENT_MINOR_RANGE + 84,
        CVD_SAME_VOLUME,
        NO_VOLUME,
        MOVE_IN_PROGRESS,
        ARCHIVED_CVD,
        VOLUME_WRITE_FAIL,
        DEVICE_NOT_VM,
        VOLUME_NOT_ACTIVE,
        VOLUME_DETAILS,
        CANNOT_BLOCK_ALL_VOLUMES,
        NO_PENDING_BI,
        CVD_NOT_IN_COLLECTION,
        REPORT_GENERATION_FAILED,
        ILLEGAL_SORT_PROPERTY_FOR_AD_FILTER,
        ILLEGAL_FILTER_PROPERTY_FOR_AD_FILTER,
        VALIDATION_FAILED_SYSTEM_ONLY_WITH_OS_MISMATCH,
        DELETE_REPORT_FAIL,
        EXCEED_MAX_REPORTS,
        SERVER_DETAILS,
        PARTIAL_IDENTIFIER,
        VOLUME_NOT_ACCEPTING,
        AD_CONNECTION_FAILED,
        EXCEED_MAX_SNAPSHOTS,
        VOLUME_ACCESS_FAILED,
        PATH_NOT_FOUND,
        NO_VOLUME_AVAILABLE,
        TASKS_IN_PROGRESS,
        UPLOAD_POLICY_ILLEGAL_UPLOAD_INTERVAL,
        VOLUME_MUST_BE_OFFLINE,
        DIRECTORY_IS_EMPTY,
        DIRECTORY_IS_NOT_EMPTY,
        WRONG_GROUP_FORMAT_BAD_DOMAIN,
        VOLUME_DOESNT_SUPPORT_STREAMS,
        CLONE_BI_IN_PROGRESS,
        CVD_IS_ALREADY_BEING_REMOVED = MANAGEMENT_MINOR_RANGE + 119,
        DEVICE_IS_NOT_REJECTED,
        WRITE_TO_PATH_FAILED = MANAGEMENT_MINOR_RANGE + 122,
        RESTORE_IN_PROGRESS,
        NO_FOLDER,
        NO_DRIVER,
        FOLDER_ALREADY_EXISTS,
        NOT_ENOUGH_DISK_SPACE,
        BAD_INF_FILE,
        FILTER_EMPTY,
        INVALID_LICENSE,
        NO_PROFILE,
        /// <summary>
        /// Like NOT_REFERENCE_CVD, this anchor matches its counted value, 20132, and only pins it
        /// against edits above.
        /// </summary>
        SERVER_REGISTRATION_BAD_VERSION = MANAGEMENT_MINOR_RANGE + 132,
        PROFILE_ALREADY_EXISTS,
        TASK_ALREADY_CANCELED = MANAGEMENT_MINOR_RANGE + 136,
        DRIVERS_WERE_DELETED,
        FILE_TOO_BIG,
        ACCESS_DENIED,
        CVD_IS,
        CVD_IS_BEING_ARCHIVED,
        NO_AVAILAILABLE_VOLUME_FOUND,
        NO_APP_LAYER,
        ASSIGNMENT_COMPLETED,
        TASK_CANT_BE_PAUSE_RESUME,
        TASK_CANT_BE_CANCELED,
        TASK_ASSIGNMENT_CANCELLED,
        FILE_NO_LONGER_AVAILABLE = MANAGEMENT_MINOR_RANGE + 149,
        CANNOT_ASSIGN_APP_WITHOUT_CORE,
        BI_NOT_CORE,
        BI_NOT_APP,
        SYSREPORT_IN_PROGRESS,
        MOVE_SERVICE_FILES_IN_PROGRESS,
        SERVICE_FILES_ON_SAME_VOL,
        /// <summary>
        /// This is the last explicit anchor before the alarms. Every member from here down to
        /// EngineUnhandledException is counted: APP_LAYERING_CANNOT_BE_TURNED_OFF is 20158,
        /// VOLUME_LOAD_DETECTED 20215 and EngineUnhandledException 20353. Inserting, deleting or
        /// reordering any of them changes the number of every member after it. Any number already
        /// stored or sent for one of those members would then name a different member.
        /// </summary>
        VOLUME_ALREADY_BEING_REMOVED = MANAGEMENT_MINOR_RANGE + 157,
        APP_LAYERING_CANNOT_BE_TURNED_OFF,
        WEB_ACCESS_IS_NOT_ALLOWED,
        MULTIPLE_USERS_MATCH,
        NO_USER_MATCHES,
        POLICY_IN_USE_BY_AUTO_CREATION,
        MISSING_DRIVE_LETTER_OR_UNC_PREFIX,
        AD_QUERY_FAILED,
        NO_POLICY_DEFINED_FOR_AUTO_CREATION,
        BAD_JOIN_DOMAIN_ACCOUT,
        USMT_IMPORT_ALREADY_RUNNING,
        USMT_IN_USE,
        PROFILE_NOT_FOUND,
        VOLUME_HAS_TASKS_IN_PROGRESS,
        VOLUME_IS_MALFUNCTIONED,
        USMT_IMPORT_FAILED_VALIDATION,
        USMT_IMPORT_ANOTHER_IMPORT_COMMITED,
        BI_LESS_IN_PROGRESS,
        BI_ALREADY_ASSIGNED,
        VOLUME_DOESNT_EXIST,
        RESTORE_USER_DATA_IN_PROGRESS,
        NOT_ENOUGH_DISK_SPACE_ON_TARGET,
        BAD_THROTTLING_PARAMETER,
        PATH_NOT_DIR,
        VOLUME_CONTAINS_SERVICE_FILES,
        LAYER_ASSIGMNET_IS_NOT_SUPPORTED,
        DEVICE_PROVISIONING_IN_PROGRESS,
        DEVICE_PROVISIONING_FAILED,
        ALREADY_ARCHIVED,
        APP_LAYER_CAPTURE_WAS_NOT_STARTED,
        DEVICE_IS_DISCONNECTED,
        DEVICE_IS_SUSPENDED,
        FTP_ERROR,
        APP_LAYER_CAPTURE_ALREADY_FINALIZING,
        OS_NOT_SUPPORTED_FOR_REF_CVD,
        VOLUME_PATH_CONFLICTS_WITH_ANOTHER,
        VOLUME_PATH_DOES_NOT_MATCH,
        SHOULD_NOT_REMOVE_FIXED_ROLE,
        SHOULD_NOT_EDIT_FIXED_ROLE,
        EXPORT_VOLUME_FAILED,
        IMPORT_CVD_FAILED_ALREADY_ASSIGNED_DEVICE,
        IMPORT_CVD_FAILED_REJECTED_DEVICE,
        IMPORT_CVD_FAILED_UNKOWN_EXCEPTION,
        IMPORT_LAYER_FAILED_ALREADY_EXIST,
        IMPORT_LAYER_FAILED_UNKOWN_EXCEPTION,
        NO_UPLOADS_POLICY_FOR_REF_CVD,
        CVD_WITH_NO_UPLOADS_POLICY,
        SERVER_TOOL_REPORT_DETAILS,
        IMPORT_DRIVERS_COMPLETED_WITH_WARNINGS,
        IMPORT_DRIVERS_COMPLETED_SUCCESSFULLY,
        IMPORT_DRIVERS_ZERO_IMPORTED,
        UNAUTHORIZED_ACCESS,
        MANAGEMENT_SERVER_INSTALLATION_DETAILS,
        MANAGEMENT_SERVER_UNINSTALLATION_DETAILS,
        TASK_WILL_ENTER_AUTO_PAUSE_MODE,
        VOLUME_DIDNT_PASS_COMPATIBILITY_CHECK,
        MULTIPLE_SERVER_USE_UNC_PATH_ONLY,
        VOLUME_PASSED_COMPATIBILITY_CHECK,
        VOLUME_LOAD_DETECTED,

        // RVM
        RVM_RESTRICTION_IN_USE,
        /// <summary>
        /// The comment heading above starts no new range. RVM_RESTRICTION_IN_USE continues the
        /// count at 20216, so this member is 20217.
        /// </summary>
        RVM_SOURCE_VM_IN_USE,
        NO_RVM_RESTRICTION,
        NO_RVM_ENTITLEMENT_FOUND,
        RVM_INSTANCE_ALREADY_EXIST,
        RVM_RESTRICTION_EXPIRED,
        NO_RVM_SOURCE_VM,
        GUID_CANNOT_BE_NULL,
        USER_CANNOT_BE_NULL,
        RVM_SOURCE_VM_ALREADY_EXIST,
        LICENSE_FLEX_REQUIRED,
        LICENSE_FLEX_TRIAL_UPDATED,
        NO_RVM_INSTANCE_FOUND,
        MASTER_VM_NAME_ALREADY_EXISTS,
        VM_POLICY_NAME_ALREADY_EXISTS,
        RVM_SOURCE_VM_NAME_ALREADY_EXIST,
        RVM_RESTRICTION_NAME_ALREADY_EXIST,
        DJOIN_FAILED_TO_RUN,
        WIN32_FAILED_TO_VALIDATE_USER,
        WIN32_EXCEPTION,
        RVM_ENTITLEMENT_NAME_IS_EMPTY,
        RVM_ENTITLEMENT_NAME_ALREADY_EXIST,
        GUID_CANNOT_BE_EMPTY,
        NO_USER_PERMISSIONS_TO_ENTITLEMENT,
        WRONG_TENANT,
        NO_ENTITLEMENT_FOR_USER,
        RVM_INSTANCE_IS_NULL_EMPTY,
        RVM_INSTANCE_ARCHIVED,
        INSUFFICIENT_DOMAIN_JOIN_CONFIGURATION,
        CERTIFICATES_NOT_EXIST,
        CERTIFICATE_ALREADY_EXIST,
        X509_CRYPTO_ERROR,
        WRONG_X509_FORMAT,
        FAILED_TO_READ_BLOB_FROM_OUTPUT_FILE,
        FILE_CONTAINS_DUPLICATE_CERTIFICATES,
        AD_LDAP_QUERY_FAILED,

        //Djoin proxy - 3.2
        DJOIN_TIMEOUT_EXCEEDED,
        /// <summary>
        /// DJOIN_TIMEOUT_EXCEEDED, just above, is 20252, so this is 20253; the block ends with
        /// MAILBOX_UNAVAILABLE at 20261.
        /// </summary>
        DJOIN_RETRY_WITHOUT_OU,
        PROXY_CACHE_NOT_ACCESSIBLE,
        DJOIN_CLIENT_REJECTED,
        DJOIN_BLOB_REQUESTED,
        INVALID_EMAIL_SETTING,
        EMAIL_SETTING_DISABLED,
        UNAUTHENTICATED_SENDER,
        EMAIL_HOST_UNREACHERABLE,
        MAILBOX_UNAVAILABLE,

        // Report Server - 5.0
        INVALID_REPORT_SERVER_CONFIG,
        /// <summary>
        /// INVALID_REPORT_SERVER_CONFIG above is 20262, so this member is 20263.
        /// </summary>
        REPORT_SERVER_EXECUTION_ERROR,
        NONEXIST_REPORT_FILE,
        FAILED_TO_ACCESS_DB,
        REPORT_SERVER_DEPLOYING,
        INVALID_REPORT_CREDENTIAL,
        INVALID_REPORT_SERVER_URL,
        REPORT_SERVER_EXECUTION_WITH_WARNINGS,
        INVALID_USER_CREDENTIAL,
        OPERATION_IS_NOT_SUPPORTED_ON_WINPE,
        SSL_TRUST_FAILURE,

        /// <summary>
        /// The blank line above does not restart the count; INVALID_REPORT_FORMAT is 20273.
        /// </summary>
        INVALID_REPORT_FORMAT,
        NO_REPORT_SERVER_CONFIG,
        MULTIPLE_VMS_ARE_NOT_ALLOWED_LEGACY,
        INVALID_REPORT_PROPERTY,
        VM_IS_NOT_PENDING_WIPE,
        RVM_INSTANCE_REVOKED,
        IMPORT_VIRTUAL_DISK_FAILED,
        NO_LAYERS,
        FAILED_TO_DISABLE_VOLUMES_USED_BY_SIS2,
        NO_BASE_LAYER_FOR_LAYERGROUP,
        TOO_MANY_BASE_LAYER_FOR_LAYERGROUP,
        INCOMPATIBLE_OS_FOR_LAYERGROUP,
        LAST_MANAGEMENT_COULD_NOT_BE_REMOVED,
        INVALID_CONFIG_FILE,
        NO_OTHER_MONGO_SERVER_AVIALABLE_FOR_REPLICATION,
        INVALID_LAYER_NAME,
        INVALID_LAYER_GROUPNAME,
        DUPLICATE_LAYER_GROUPNAME,
        SUCCESS_IMPORT_LAYERGROUPS,
        INVALID_CONFIG_FILE_WRONG_COLUMN_NUMBER,
        INVALID_CONFIG_FILE_LAYER_WRONG_VERSION,
        INVALID_CONFIG_FILE_WRONG_LAYERNAME_VERSION_FORMAT,
        VOLUME_NOT_USED_BY_MONGO_SERVICE,
        FIRST_LAYER_NOT_BASE_LAYER_FOR_LAYERGROUP,
        FIRST_LAYER_NOT_EXISTED_FOR_LAYERGROUP,
        REPLICA_IS_UNAVAILABLE,
        VOLUME_PATH_CONTAIS_NON_ASCII_CHARACTERS,
        CANNOT_MOVE_SINGLE_SYSTEM_DATA_VOLUME,
        MULTIPLE_VMS_ARE_NOT_ALLOWED_NEW,
        MULTIPLE_VMS_ARE_NOT_ALLOWED_NEW_STRICT,
        PATH_IS_NOT_ROOT,
        MONGO_NODE_IS_MISSING,
        MONGO_CRASH_THRESHOLD,
        MONGO_LATENCY_THRESHOLD,
        OPERATION_NOT_SUPPORTED_ON_WIN10,
        RVM_MACADDRESSRANGE_NO_CAPACITY,
        RVM_INVALID_ENTITLEMENT,
        FORMAT_ONLY,
        CommonError_NetworkIssueWhileAccessingNetwork,
        IntegrityIssue_VolumeNotAccessibleBecauseUnfoundError,
        IntegrityIssue_VolumeNotAccessibleBecauseUnMountedError,
        IntegrityIssue_DeduplicationLayerCorruptionFound,
        REST_INVALID_JSON_REQUEST,
        REST_INVALID_PARAMETERS,
        RVM_SOURCE_VMS_NOT_FOUND,
        NO_ENTITLEMENT_FOR_MAC,
        NO_RVM_ENTITLEMENT_FOR_VM,
        RVM_USER_MISMATCH,
        ManagementServiceFailure,
        ExplorerPathNotFound,
        ExplorerPermissionDenied,
        ExplorerArchiveNotFoundIndex,
        /// <summary>
        /// Names are case sensitive, so EXPLORER_PATH_NOT_FOUND at 20325 and ExplorerPathNotFound
        /// at 20322 are separate members with separate values.
        /// </summary>
        EXPLORER_PATH_NOT_FOUND,
        ElementNotFound,
        ExplorerAccessDeniedNoProfile,
        ExplorerUserNotFound,
        ExplorerWebAccessNotEnabled,
        NodeNotFoundForPvd,
        UserNotFound,
        FailedOpenManagementChannel,
        GetRvmEntitlementForUserMGMTNoEntitlementWasApplied,
        RvmRegisterInstanceMGMTDuplicateVm,
        RvmRegisterInstanceMGMTMachineAlreadyExists,
        RvmRegisterInstanceMGMTNewRestrictionNotMatching,
        RvmRegisterInstanceMGMTTemplateAlreadyExist,
        RvmRegisterNotEntitledMGMTFailure,
        RvmServerErrorClientEntitlementWithInvalidMacRange,
        RvmServerErrorInvalidDomainName,
        Win32OfflineDjoinInvalidDomainName,
        AssignBiCvdFailed,
        CreateBiJournalCvdFailed,
        JournalLoadFailed,
        JournalInjectFailed,
        MergeToBiFailed,
        ApplyUpdateCvdFailed,
        DetachBiCvdFailed,
        RegisterCvdFailed,
        EnforceBi,
        ReportWrongFormat,
        // Server tools: a layer to export is missing, an unhandled error of the layer tools
        ExportedLayerMissing,
        EngineUnhandledException,
        #endregion Ranges MANAGEMENT

        #region ALARMS Ranges

        // Base
        ALARM_NO_CLOSEREASON = MANAGEMENT_ALARMS_MINOR_RANGE + 1,

        // ALARM_NOT_ENOUGH_DISK_SPACE
        ALARM_NOT_ENOUGH_DISK_SPACE_DESCRIPTION,
        /// <summary>
        /// Alarm codes count from ALARM_NO_CLOSEREASON at 30001. Most alarm groups list a
        /// _DESCRIPTION member followed by its _CLOSEREASON members, so this one is 30003, after
        /// the description at 30002.
        /// </summary>
        ALARM_NOT_ENOUGH_DISK_SPACE_OPERATION_CONTINUED_CLOSEREASON,
        ALARM_NOT_ENOUGH_DISK_SPACE_OPERATION_CANCELED_CLOSEREASON,

        // ALARM_VSS_NOT_AVAILABLE
        ALARM_VSS_SERVICE_DISABLED_DESCRIPTION,
        /// <summary>
        /// The VSS group has three descriptions, 30005 to 30007, followed by two close reasons at
        /// 30008 and 30009.
        /// </summary>
        ALARM_VSS_NOT_ENOUGH_DISK_SPACE_DESCRIPTION,
        ALARM_VSS_FAILED_TO_FIX_VSS_DESCRIPTION,
        ALARM_VSS_OPERATION_CANCELED_CLOSEREASON,
        ALARM_VSS_TAKEN_CLOSEREASON,

        // ALARM_DOWNLOAD_FAILURE
        ALARM_DOWNLOAD_FAILURE_DESCRIPTION,
        /// <summary>
        /// 30011, after the download failure description at 30010.
        /// </summary>
        ALARM_DOWNLOAD_SUCCEEDED_CLOSEREASON,
        ALARM_DOWNLOAD_CANCELED_CLOSEREASON,

        // ALARM_UPLOAD_FAILURE
        ALARM_UPLOAD_FAILURE_DESCRIPTION,
        /// <summary>
        /// 30014; ALARM_UPLOAD_CANCELED_CLOSEREASON follows at 30015.
        /// </summary>
        ALARM_UPLOAD_SUCCEEDED_CLOSEREASON,
        ALARM_UPLOAD_CANCELED_CLOSEREASON,

        // ALARM_NOT_ENOUGH_DISK_SPACE
        ALARM_NOT_ENOUGH_DISK_SPACE_CLOSED_CVD_MOVED,

        // ALARM_BRANCH_REFLECTOR_CACHE
        ALARM_BRANCH_REFLECTOR_CACHE_BRANCH_REFLECTOR_DISABLED_CLOSEREASON,
        /// <summary>
        /// The second ALARM_NOT_ENOUGH_DISK_SPACE heading above gives
        /// ALARM_NOT_ENOUGH_DISK_SPACE_CLOSED_CVD_MOVED the value 30016, apart from its group's
        /// 30002 to 30004. The branch reflector group lists its close reasons before its
        /// description, and the two ALARM_BASIC_ close reasons, at 30018 and 30019, sit inside it.
        /// </summary>
        ALARM_BASIC_ARCHIVED_CLOSEREASON,
        ALARM_BASIC_CVD_DELETED_CLOSEREASON,
        ALARM_BRANCH_REFLECTOR_CACHE_BRANCH_REFLECTOR_CONFIGURED_CLOSEREASON,
        /// <summary>
        /// 30021; ALARM_SERVER_NOT_ENOUGH_DISK_SPACE_DESCRIPTION then ends the alarm range at
        /// 30022.
        /// </summary>
        ALARM_BRANCH_REFLECTOR_CACHE_DESCRIPTION,

        // ALARM_SERVER_NOT_ENOUGH_DISK_SPACE
        ALARM_SERVER_NOT_ENOUGH_DISK_SPACE_DESCRIPTION,
        #endregion Ranges ALARMS

        #region Gateway Ranges
        /// <summary>
        /// The only gateway code, 40001.
        /// </summary>
        NEW_GATEWAY_REGISTERED = GATEWAY_MINOR_RANGE + 1
        #endregion RANGE Gateway
    }
}
