/*
 * Gives each named kind of audited management action a fixed numeric code, using long as the
 * enum's underlying type. Every member has an explicit value, so the codes fall into bands by
 * subject, such as 10 to 14 for the BI names, with gaps left between bands. Because every value is
 * explicit, declaration order never decides a number. No two members share a value, so converting
 * a code back to its name always gives one answer.
 */
namespace Ralsalia.Management.Common
{
    /// <summary>
    /// With the long underlying type, a cast such as (long)AuditEventCodes.ASSIGN_DEVICE gives 30.
    /// A long read back can be cast to this enum even when no member carries that value.
    /// </summary>
    public enum AuditEventCodes : long
    {
        /// <summary>
        /// Changing a value here changes the number produced for that action. Renaming a member
        /// changes only what ToString returns, for example "REMOVE_BI" for 10.
        /// </summary>
        REMOVE_BI                                           = 10,
        UPGRADE_BI                                          = 11,
        UPDATE_BI_INFO                                      = 12,
        REMOVE_BI_VERSION                                   = 13,
        EDIT_BI_LICENSE_KEY                                 = 14,
        /// <summary>
        /// Codes 15 through 19 are unused, so the BI band ends at 14 and the task band starts at
        /// 20.
        /// </summary>
        REMOVE_TASK                                         = 20,
        APPLY_MIGRATION_TASK                                = 21,
        APPLY_MIGRATION_CVD                                 = 22,
        APPLY_MIGRATION_TASK_COMPLETED_ONLY                 = 23,
        /// <summary>
        /// FORCE_UPLOAD_PENDING_ASSIGNMENT_DEVICE sits at 29, just below the device band, which
        /// runs without a gap from 30 to 39.
        /// </summary>
        FORCE_UPLOAD_PENDING_ASSIGNMENT_DEVICE              = 29,
        ASSIGN_DEVICE                                       = 30,
        REJECT_DEVICE                                       = 31,
        REMOVE_DEVICE                                       = 32,
        CONFIRM_RESTORE                                     = 33,
        ASSIGN_DEVICE_EXISTING                              = 34,
        CONFIRM_RESTORE_SYSTEM_ONLY                         = 35, 
        FORCE_UPLOAD_DEVICE                                 = 36,
        COLLECT_SYS_REPORT                                  = 37,
        MIGRATE_DOWNLOAD_ONLY                               = 38,
        DEVICE_PROVISIONING                                 = 39,
        /// <summary>
        /// Codes 40 through 47 and 49 through 68 continue without a band break. Because 48 has no
        /// member, casting 48 to this enum makes ToString print "48", and Enum.IsDefined returns
        /// false.
        /// </summary>
        ASSIGN_BASE_LAYER                                   = 40,
        ASSIGN_POLICY                                       = 41,
        ADD_POLICY                                          = 42,
        REMOVE_POLICY                                       = 43,
        UPDATE_POLICY_INFO                                  = 44,
        UPDATE_POLICY_CONTENT                               = 45,
        UPGRADE_POLICY                                      = 46,
        ENFORCE_BI                                          = 47,
        REVERT_CVD                                          = 49,
        REMOVE_CVD                                          = 50,
        CAPTURE_BI                                          = 51,
        CANCEL_BI                                           = 52,
        MIGRATE                                             = 53,
        REVERT_CVD_SYSTEM_ONLY                              = 54,
        ASSIGN_APP_LAYER                                    = 55,
        CAPTURE_APP_LAYER                                   = 56,
        REMOVE_APP_LAYER                                    = 57,
        CANCEL_APP_LAYER                                    = 58,
        CANCEL_BASE_LAYER                                   = 59,
        ADD_STATIC_MIN_SET                                  = 60,
        REMOVE_STATIC_MIN_SET                               = 61,
        ADD_DESKTOP_INSTALLER                               = 62,
        START_APP_LAYER_RECORDING                           = 63,
        UPDATE_APP_LAYERS                                   = 64,
        ADD_COMMON_FILES_LIST                               = 65,
        DOWNLOAD_ONLY_BASE_LAYER                            = 66,
        DOWNLOAD_ONLY_APP_LAYERS                            = 67,
        DEVICE_PROVISIONING_DOWNLOAD_ONLY                   = 68,
        /// <summary>
        /// Enum.Parse matches names such as APPLY_PROVISONING_TASK only as spelled here, so any
        /// text lookup must use these exact spellings.
        /// </summary>
        ADD_GROUP                                           = 70,
        REMOVE_GROUP                                        = 71,
        APPLY_PROVISONING_TASK                              = 72,
        APPLY_PROVISONING_CVD                               = 73,
        APPLY_PROVISONING_TASK_COMPLETED_ONLY               = 74,
        /// <summary>
        /// Collection codes use 80 to 86, with 84 left empty.
        /// </summary>
        ADD_COLLECTION                                      = 80,
        REMOVE_COLLECTION                                   = 81,
        ADD_CVDS_TO_COLLECTION                              = 82,
        REMOVE_CVDS_FROM_COLLECTION                         = 83,
        ASSIGN_POLICY_TO_COLLECLTION                        = 85,
        UPDATE_COLLECTION_INFO                              = 86,
        /// <summary>
        /// Only 90 and 93 are defined in this band.
        /// </summary>
        DELETE_ALL_EVENTS                                   = 90,
        DELETE_EVENTS                                       = 93,
        /// <summary>
        /// Paired names sit at adjacent codes: 100 and 101 here, and likewise 170 and 171, and 180
        /// and 181.
        /// </summary>
        SUSPEND_NET_OPERATIONS                              = 100,
        RESUME_NET_OPERATIONS                               = 101,
        UPDATE_LICENSE                                      = 110,
        ADD_ROLE                                            = 120,
        REMOVE_ROLE                                         = 121,
        UPDATE_ROLE_PERMISSIONS                             = 122,
        UPDATE_ROLE_INFO                                    = 123,
        SET_FACTORY_POLICY                                  = 130,
        /// <summary>
        /// The BI rules band runs from 140 to 144 without gaps.
        /// </summary>
        ADD_BI_RULES                                        = 140,
        REMOVE_BI_RULES                                     = 141,
        UPDATE_BI_RULES_INFO                                = 142,
        TEST_BI_RULES                                       = 143,
        SET_BI_RULES_DEFAULT                                = 144,
        UPDATE_SSL_CONFIGURATION                            = 150,
        UPDATE_SERVER_CONFIGURATION                         = 151,
        UPDATE_LOG_PARAMS_FROM_CONFIGURATION                = 160,
        REGISTER_SERVER                                     = 170,
        UNREGISTER_SERVER                                   = 171,
        ENABLE_PROXY                                        = 180,
        DISABLE_PROXY                                       = 181,
        M_CLEANUP                                           = 190,
        M_CLEANUP_TO_COLLECTION                             = 191,
        SET_MAX_CONNECTIONS                                 = 200,
        /// <summary>
        /// START_SERVER and STOP_SERVER are declared before ADD_VOLUME, although their values of
        /// 230 and 240 are higher; source order has no effect on any value.
        /// </summary>
        START_SERVER                                        = 230,
        STOP_SERVER                                         = 240,
        /// <summary>
        /// Volume codes spread over 210 to 212, 220, and 250 to 259, interleaved with the server
        /// codes above.
        /// </summary>
        ADD_VOLUME                                          = 210,
        IMPORT_VOLUME                                       = 211,
        EXPORT_VOLUME                                       = 212,
        EDIT_VOLUME                                         = 220,
        REMOVE_VOLUME                                       = 250,
		/// <summary>
		/// MOVE_CVD_VOLUME at 251 follows REMOVE_VOLUME directly; 252 to 254 and 257 have no
		/// member.
		/// </summary>
		MOVE_CVD_VOLUME                                     = 251,
        FORCE_REMOVE_VOLUME                                 = 255,
        CAN_NOT_DISABLE_VOLUME                              = 256,
        UNMOUNT_VOLUME                                      = 258,
        MOUNT_VOLUME                                        = 259,
        PAUSE_PROXY                                         = 260,
        RESUME_PROXY                                        = 261,
        CONFIGURE_PROXY                                     = 262,
        /// <summary>
        /// ARCHIVE_CVD opens the 270 band, and 273 to 279 are unused before RESTART_DEVICE at 280.
        /// </summary>
        ARCHIVE_CVD                                         = 270,
        CREATE_REFERENCE_CVD_FROM_BI                        = 271,
        AUTO_CREATE_CVD                                     = 272,
        RESTART_DEVICE                                      = 280,
        /// <summary>
        /// Codes 281 to 290 are unused; this band holds only 291 and 292.
        /// </summary>
        CHANGE_VOLUME_STATUS                                = 291,
        MOVE_SIS2_DATA                                      = 292,
        /// <summary>
        /// Report codes run consecutively from 300 to 304.
        /// </summary>
        GENERATE_REPORT                                     = 300,
        DELETE_REPORT                                       = 301,
        IMPORT_REPORT                                       = 302,
        UPDATE_REPORT                                       = 303,
        UPGRADE_REPORT_RDL                                  = 304,
        UPDATE_CONFIG_PARAM                                 = 310,
        IMPORT_USMT                                         = 311,
        UPDATE_BANDWIDTH_LIMITS                             = 312,
        /// <summary>
        /// Codes 320 to 338 form the longest unbroken run, with no missing value between
        /// IMPORT_DRIVERS and SET_DRIVER_LIBRARY.
        /// </summary>
        IMPORT_DRIVERS                                      = 320,
        ADD_FOLDER                                          = 321,
        REMOVE_FOLDER                                       = 322,
        RENAME_FOLDER                                       = 323,
        ADD_TO_FOLDER                                       = 324,
        REMOVE_FROM_FOLDER                                  = 325,
        DELETE_DRIVER                                       = 326,
        ADD_PROFILE                                         = 327,
        REMOVE_PROFILE                                      = 328,
        UPDATE_PROFILE_INFO                                 = 329,
        UPDATE_PROFILE_FOLDERS                              = 330,
        UPDATE_PROFILE_FILTER                               = 331,
        /// <summary>
        /// The task control codes 332 to 334 sit inside the 320 to 338 run, not beside REMOVE_TASK
        /// at 20.
        /// </summary>
        CANCEL_TASK                                         = 332,
        PAUSE_TASK                                          = 333,
        RESUME_TASK                                         = 334,
        MOVE_SERVICE_FILES                                  = 335,
        ENABLE_DRIVER                                       = 336,
        DISABLE_DRIVER                                      = 337,
        SET_DRIVER_LIBRARY                                  = 338,   
        /// <summary>
        /// The WEB band starts at 400, which leaves 339 to 399 unused.
        /// </summary>
        WEB_DOWNLOAD_FILE                                   = 400,
        WEB_LOGIN                                           = 401,
        WEB_ADMIN_DOWNLOAD_FILE                             = 402,
        WEB_ADMIN_LOGIN                                     = 403,
        ALLOW_WEB_ACCESS                                    = 404,
        BLOCK_WEB_ACCESS                                    = 405,
		WEB_ADMIN_ACCESS_CVD                                = 406,
		UPDATE_CVD_USER                                     = 407,
        /// <summary>
        /// Codes 500 to 513 are consecutive, and 514 to 519 are unused before the layer download
        /// codes.
        /// </summary>
        ASSIGN_DEVICE_EXISTING_U_ONLY                       = 500,
        IMPORT_CVD                                          = 501,
        EXPORT_CVD                                          = 502,
        CLONE_LAYERS                                        = 503,
        EXPORT_LAYER                                        = 504,
        IMPORT_LAYER                                        = 505,
        SERVER_TOOL                                         = 506,
        ADD_EDGE_SERVER                                     = 507,
        REMOVE_EDGE_SERVER                                  = 508,
        MODIFY_EDGE_SERVER                                  = 509,
        SET_EMAIL_SETTING                                   = 510,
        SET_REPORT_SERVER                                   = 511,
        CREATE_APP_LAYER_FROM_VIRTUAL_DISK                  = 512,
        IMPORT_LAYER_GROUPS                                 = 513,
        /// <summary>
        /// These three names follow the same task, CVD and completed-only pattern as
        /// APPLY_MIGRATION at 21 to 23 and APPLY_PROVISONING at 72 to 74.
        /// </summary>
        APPLY_LAYER_DOWNLOAD_TASK                           = 520,
        APPLY_LAYER_DOWNLOAD_CVD                            = 521,
        /// <summary>
        /// 522 is the highest value declared, so any larger long cast to this enum has no member
        /// name.
        /// </summary>
        APPLY_LAYER_DOWNLOAD_TASK_COMPLETED_ONLY            = 522,
    }
}
