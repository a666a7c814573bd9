namespace Ralsalia.Desktop.Common
{
    /// <summary>
    /// These messages codes are part of the message that will be sent along to the Management Server.
    /// Important! do not change unless you sync. with the Server MessageCode!
    /// </summary>
    public enum DesktopMessageCode
    {
        /// <summary>
        /// The format is the following:
        /// {1}  
        ///    {2}
        /// </summary>
        FAILED_TO_VALIDATE_SERVICE_RANGE = 1000,
        
        /// <summary>
        /// Codes are sent to the management server, so numbers must not change. 1002 and 1008 are
        /// not assigned here and must stay free unless the server defines them.
        /// </summary>
        FAILED_TO_VALIDATE_SERVICE_MISSING_DRIVER = 1001,

        FAILED_TO_VALIDATE_SERVICE_MISSING_SERVICE_KEY = 1003,

        FAILED_TO_VALIDATE_SERVICE_SERVICE_DISABLED = 1004,

        /// <summary>
        /// Each _DESC code is the detail text paired with the code without the suffix.
        /// </summary>
        FAILED_TO_VALIDATE_SERVICE_SERVICE_DISABLED_DESC = 1005,

        FAILED_TO_VALIDATE_SERVICE_NO_START_VALUE_DESC = 1006,

        FAILED_TO_VALIDATE_SERVICE_MISSING_DRIVER_DESC = 1007,
        
        FAILED_TO_VALIDATE_SERVICE_DRIVER_FILE_CHANGED = 1009,
        
        FAILED_TO_VALIDATE_SERVICE_DRIVER_FILE_CHANGED_DESC = 1010,

        FAILED_TO_VALIDATE_SERVICE_MISSING_SERVICE_KEY_DESC = 1011,

        FAILED_TO_VALIDATE_SERVICE_NO_START_VALUE = 1012,

        FAILED_TO_VALIDATE_SERVICE_DRIVER_IMAGEPATH_CHANGED = 1013,

        FAILED_TO_VALIDATE_SERVICE_DRIVER_IMAGEPATH_CHANGED_DESC = 1014,


        /// <summary>
        /// The format is the following:
        /// {0}    {1}  
        ///    {2}
        /// </summary>
        
        FAILED_TO_VALIDATE_CRITICAL_DEVICE = 2000,

        /// <summary>
        /// Codes from 2001 up belong to the 2000 base group and use its format.
        /// </summary>
        FAILED_TO_VALIDATE_CRITICAL_DEVICE_NO_ENTRY_FOR_CONTROLLER = 2001,

        FAILED_TO_VALIDATE_CRITICAL_DEVICE_NO_SERVICE_FOR_CONTROLLER = 2002,

        FAILED_TO_VALIDATE_CRITICAL_DEVICE_CANT_SET_BOOT_START = 2003,

        /// <summary>
        /// Method: Internal VSS error
        /// Reason: VSS failed to created snapshot for the primary volumes
        /// Solution: Ensure that no new disk is attached, and that the software inside the disk can handle VSS snapshot correctly. Otherwise, the VSS throws an exception for Vista. Also, ensure that the VSS service (vss.exe) is running.
        /// </summary>
        INTERNAL_VSS_ERROR_MESSAGE = 3000,

        /// <summary>
        /// The format is the following:
        /// {0}    {1}   {2}  
        ///    {3}
        /// </summary>

        SERVICE_VALIDATOR_DETAILED_DESCRIPTION_BASE = 4000,

        /// <summary>
        /// The format is the following:
        /// {1}    {2}    {3}  
        ///    {4}
        /// </summary>

		CLASS_FILTER_VALIDATION_DETAILED_DESCRIPTION = 4001,

        /// <summary>
        /// The format is the following:
        /// {0}    {1}    {2}    {3}
        ///    {4}
        /// </summary>
        CRITICAL_CONTROLLER_FILTER_VALIDATION_DETAILED_DESCRIPTION = 4002,

        /// <summary>
        /// The format is the following:
        /// {0}    {1}    {2}  
        ///    {3}
        /// </summary>
        
        CRITICAL_DEVICE_VALIDATION_BASE = 5000,

        /// <summary>
        /// Codes 5001 to 5003 belong to CRITICAL_DEVICE_VALIDATION_BASE.
        /// </summary>
        CRITICAL_DEVICE_VALIDATION_NO_SERVICE_SPECIFIED = 5001,

        CRITICAL_DEVICE_VALIDATION_NO_MATCH = 5002,

        CRITICAL_DEVICE_VALIDATION_CANT_SET_BOOT_START = 5003,

        /// <summary>
        /// The format is the following:
        /// {1} {2}    {3} {4}    {5} {6} 
        ///    {7}
        /// </summary>
        
        FIX_BCD_BASE = 6000,

        /// <summary>
        /// Codes from 6001 up use the FIX_BCD_BASE format, with odd codes as the message and even
        /// codes as its description.
        /// </summary>
        FIX_BCD_FAILED_TO_LOAD_BCD_STORE = 6001,
        
        FIX_BCD_FAILED_TO_LOAD_BCD_STORE_DESC = 6002,
        
        FIX_BCD_FAILED_TO_FIND_MOUNTED_DEVICE = 6003,
        
        FIX_BCD_FAILED_TO_FIND_MOUNTED_DEVICE_DESC = 6004,


        /// <summary>
        /// See BootRecordFix for details
        /// </summary>
        BOOTRECORDFIX_BASE = 7000,

        /// <summary>
        /// Boot record fix failures. The last word names the step that failed.
        /// </summary>
        BOOTRECORDFIX_FAIL_GETDISKNUMBER = 7001,

        BOOTRECORDFIX_FAIL_QUERYSYMBOLICLINK = 7002,

        /// <summary>
        /// The format is the following:
        /// {0} {1}    {2} {3}
        ///    {4}
        /// </summary>
        
        FAILED_TO_VALIDATE_OPERATION_BASE = 8000,
        
        /// <summary>
        /// 8002 to 8009 are descriptions that explain which operation check failed under code 8001.
        /// </summary>
        FAILED_TO_VALIDATE_OPERATION = 8001,
        
        OPERATION_VALIDATION_BASEIMAGE_DESC	= 8002,

        OPERATION_VALIDATION_BASEIMAGE_LAYER_MISMATCH_DESC	= 8003,

        OPERATION_VALIDATION_RESTORE_DESC = 8004,

        OPERATION_VALIDATION_REBASE_MERGED_ON_TARGET_DESC = 8005,

        OPERATION_VALIDATION_MIGRATION_BASEIMAGE_DESC = 8006,

        OPERATION_VALIDATION_REBASE_BASEIMAGE_ON_CVD_DESC = 8007,

        OPERATION_VALIDATION_REBASE_LAYER_MISMATCH_DESC = 8008,

        OPERATION_VALIDATION_RESTOREUSERDATA_DESC = 8009,

        /// <summary>
        /// The following messages shouldn't appear in UI.
        /// </summary>
        FAILED_OPERATION_DUE_TO_SOPHOS_MISMATCH_BASE = 9000,

        /// <summary>
        /// 9002 is not assigned. Codes in this block are for internal reporting only, not the UI.
        /// </summary>
        FAILED_OPERATION_DUE_TO_SOPHOS_MISMATCH = 9001,

        SOPHOS_SAFEGUARD_IN_MIGRATION = 9003,

        SOPHOS_SAFEGUARD_IN_BI_ONLY_ON_DOWNLOAD_IMAGE = 9004,

        SOPHOS_SAFEGUARD_IN_LOCAL_ONLY_ON_RESTORE = 9005,

        SOPHOS_SAFEGUARD_IN_CVD_ONLY_ON_RESTORE = 9006,
        
        SOPHOS_SAFEGUARD_IN_LOCAL_ONLY_ON_REBASE = 9007,

        SOPHOS_SAFEGUARD_IN_CVD_ONLY_ON_REBASE = 9008,
        
        SOPHOS_SAFEGUARD_DIFFERENT_OS_ON_RESTORE = 9009,
        
        SOPHOS_SAFEGUARD_DIFFERENT_OS_ON_REBASE = 9010,
        
        SOPHOS_SAFEGUARD_IN_LOCAL_ONLY_ON_DOWNLOAD_IMAGE = 9011,
        
        SOPHOS_SAFEGUARD_SHIM_FAILED = 9012,

        SOPHOS_SAFEGUARD_IN_LOCAL_ONLY_ON_MIGRATION = 9013,

        SOPHOS_SAFEGUARD_IN_BI_ONLY_ON_MIGRATION = 9014,

        /// <summary>
        /// The format is the following:
        /// {0} {1}   {2} {3}  
        ///    {4}
        /// </summary>

        FAILED_OPERATION_DUE_TO_LACK_OF_DISK_SPACE_BASE = 10000,

        /// <summary>
        /// The variants differ in whether a size is reported and whether the shortage happened in
        /// an earlier attempt.
        /// </summary>
        FAILED_OPERATION_DUE_TO_LACK_OF_DISK_SPACE = 10001,

        FAILED_OPERATION_DUE_TO_LACK_OF_DISK_SPACE_IN_THE_PAST = 10002,

        FAILED_OPERATION_DUE_TO_LACK_OF_DISK_SPACE_WITHOUT_SIZE = 10003,


        /// <summary>
        /// The format is the following:
        /// {0} {1}   {2} {3}  
        ///    {4}
        /// </summary>
        MULTIPLE_FILE_ERRORS_BASE = 11000,

        /// <summary>
        /// Codes for batches of per-file errors, including encrypted files skipped or blocked by
        /// policy.
        /// </summary>
        MULTIPLE_FILE_ERRORS_DETAILS = 11001,

        MULTIPLE_FILE_ERRORS_EFS_NOT_SUPPORTED_BY_POLICY = 11002,

        MULTIPLE_FILE_ERRORS_SKIPPING_EFS = 11003,

        MULTIPLE_FILE_ERRORS_IN_SERVER = 11004,

        /// <summary>
        /// A standalone code in its own thousand block.
        /// </summary>
        FAILED_TO_ENCRYPT_FILE_ERROR_MESSAGE = 12000,

        ///  <summary>
        /// The format is the following:
        /// {0} {1}   {2} {3}
        ///    {4}
        /// </summary>

        CREDENTIAL_PROVIDER_BASE = 13000,

        /// <summary>
        /// 13001 is not assigned. Step codes have plain and progress forms.
        /// </summary>
        CREDENTIAL_PROVIDER_STEP_FORMAT = 13002,

        CREDENTIAL_PROVIDER_STEP_WITH_PROGRESS_FORMAT = 13003,

        CREDENTIAL_PROVIDER_COMPLETING_UPDATE = 13004,

        CREDENTIAL_PROVIDER_DO_NOT_SHUTDOWN = 13005,

        /// <summary>
        /// used by error reporter to show user that usmt failed
        /// </summary>
        USMT_BASE = 14000,

        /// <summary>
        /// Variants cover an unreadable log and a log that was shortened before being reported.
        /// </summary>
        USMT_FAILED_ERROR_MESSAGE = 14001,

        USMT_FAILED_ERROR_MESSAGE_CANT_GET_LOG_CONTENT = 14002,

        USMT_FAILED_ERROR_MESSAGE_LOG_CONTENT_TRIMMED = 14003,

        /// <summary>
        /// used by error reporter to show user that bad messagename was sent to 
        /// the domain.
        /// </summary>
        DOMAIN_JOIN_BASE = 15000,

        /// <summary>
        /// The last code. New groups should take a fresh thousand block, in sync with the server.
        /// </summary>
        DOMAIN_JOIN_INVALID_MACHINE_NAME = 15001
    }
}
