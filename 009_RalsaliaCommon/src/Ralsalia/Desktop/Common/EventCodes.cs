using System.Collections.Generic;
using System.Linq;

namespace Ralsalia.Desktop.Common
{
    /// <summary>
    /// Shared catalogue of endpoint event codes: a major code names the kind of event and a minor
    /// code narrows it, and RemoteCodes lists the major codes that are forwarded remotely.
    /// </summary>
    public class EventCodes
    {
        /// <summary>
        /// Values are fixed by number, not by position, so existing members must keep their values;
        /// 27 and 73 are unused, and a new member needs a number not already taken.
        /// </summary>
        public enum MajorCode:long
        {
            /// <summary>
            /// A failure occurred when requesting a VSS snapshot 
            /// </summary>
            VSS_FAILURE = 1L,
            
            /// <summary>
            /// A general error occurred in the operation of the system tray
            /// </summary>
            SYSTEM_TRAY_GENERAL_ERROR = 2L,
            
            /// <summary>
            /// A general error occurred in the operation of the desktop service
            /// </summary>
            DESKTOP_SERVICE_GENERAL_ERROR = 3L,

            /// <summary>
            /// A failure occurred occurred when processing an entire directory
            /// </summary>
            FAILED_TO_PROCESS_DIRECTORY = 4L,

            /// <summary>
            /// A failure occurred occurred when processing a single file
            /// </summary>
            FAILED_TO_PROCESS_FILE = 5L,

            /// <summary>
            /// A failure occurred when a hint was processed
            /// </summary>
            FAILED_TO_PROCESS_HINT =6L,

            /// <summary>
            /// A failure occurred when handling a new modification message
            /// </summary>
            MODIFICATION_QUEUE_OVERFLOW = 7L,

            /// <summary>
            /// A failure occurred when handling a new minimal set message
            /// </summary>
            MINIMAL_SET_QUEUE_OVERFLOW = 8L,

            /// <summary>
            /// Failure occurred when trying to connect to the CFDriver and waiting for pending
            /// minimal file set calculations to be completed
            /// </summary>
            MINIMAL_SET_FAILED_CONNECT_DRIVER = 9L,

            /// <summary>
            /// Failue occur when trying to complete the initialization of a new volume
            /// </summary>
            MODIFICATION_FAILED_CONNECT_DRIVER = 10L,

            /// <summary>
            /// A failure occured when reading registry key
            /// </summary>
            FAILED_READ_REGISTRY_KEY = 11L,

            /// <summary>
            /// A failure occurred when trying to set security attributes
            /// </summary>
            FAILED_SET_SECURITY_ATTRIBUTES = 12L,

            /// <summary>
            /// Signals the client has started the streaming process 
            /// </summary>
            START_STREAMING = 13L,

            /// <summary>
            /// Signals the client has stopped the streaming process by user request
            /// </summary>
            FINISH_STREAMING = 14L,

            /// <summary>
            /// Signals the client has caceled the streaming process by user request
            /// </summary>
            CANCELED_STREAMING = 15L,

            /// <summary>
            /// Signals the minimal set upload has finished
            /// </summary>
            FINISH_UPLOADING_MINIMAL_SET =16L,

            /// <summary>
            /// Failure occurred when trying to fetch a file from the server
            /// </summary>
            FAILED_DOWNLOAD_ONDEMAND_FILE_IN_STREAMING = 17L,

            /// <summary>
            /// Failed to get all users during streaming.
            /// </summary>
            FAILED_READ_USER_PROFILE_DIR = 18L,

            /// <summary>
            /// Failure occurred when trying to get the right HIVE of a userprofile
            /// </summary>
            FAILED_TO_SWEEP_HIVES = 19L,

            /// <summary>
            /// Failure on removing an entire registry key
            /// </summary>
            FAILED_DELETE_REGISTRY_KEY = 20L,

            /// <summary>
            /// Faliure on removing a key in a registry key
            /// </summary>
            FAILED_DELETE_REGISTRY_VALUE = 21L,

            /// <summary>
            /// Failure occurred when trying to expand a policy
            /// </summary>
            FAILED_TO_EXPAND_POLICY = 22L,

            /// <summary>
            /// Failure occurred in the VSS validation process
            /// </summary>
            VSS_VALIDATION_ERROR = 23L,

            /// <summary>
            /// A failure occured in the streaming process
            /// </summary>
            STREAMING_ERROR = 24L,

            /// <summary>
            /// The initial restore failed dues to not enough disk space 
            /// </summary>
            NOT_ENOUGH_DISK_SPACE = 25L,

            /// <summary>
            /// Validation of a pending system failed 
            /// </summary>
            FAILED_TO_VALIDATE_PENDING_SYSTEM = 26L,

            /// <summary>
            /// Signals the client has performed a file-level restore operation
            /// </summary>
            FILE_LEVEL_RESTORE = 28L,

            /// <summary>
            /// Signals the client has performed a complete commit
            /// </summary>
            UPLOAD_COMPLETED = 29L,

            /// <summary>
            /// Signals that the client has been already recorded to reboot on initialization
            /// </summary>
            REBOOT_REQUIRED_ON_STARTUP = 30L,

            /// <summary>
            /// A message about a mirage server that the mirage server version differs from the cluster version
            /// </summary>
            OLD_SERVER_MACHINE_VERSION=31L,

            /// <summary>
            /// A message indicating that the client is forgeting base image restore point
            /// </summary>
            FORGET_BASEIMAGE =32L,

            /// <summary>
            /// A message indicating that the client could not read user profile from MirageWMI
            /// </summary>
            FAILED_TO_QUERY_WMI = 33L,

            /// <summary>
            /// Signals the login minimal set upload has finished
            /// </summary>
            FINISH_UPLOADING_LOGIN_MINIMAL_SET=34L,

            /// <summary>
            /// Signals the baseImage download has finished
            /// </summary>
            FINISH_DOWNLOAD_BI=35L,

            /// <summary>
            /// Signals the migration has finished
            /// </summary>
            FINISH_MIGRATION = 36L,

            /// <summary>
            /// Signals the restore has finished
            /// </summary>
            FINISH_RESTORE = 37L,

            /// <summary>
            /// Signals the rebase has finished
            /// </summary>
            FINISH_REBASE = 38L,

            /// <summary>
            /// Mirage is being upgraded
            /// </summary>
            UPGRADE_MIRAGE = 39L,

            /// <summary>
            /// Post Migration script is executed
            /// </summary>
            POST_MIGRATION_SCRIPT = 40L,

            /// <summary>
            /// Post BaseImage update script is executed
            /// </summary>
            POST_BI_UPDATE_SCRIPT = 41L,

            /// <summary>
            /// A Syspep script is executed successfully to be preserved agter commit
            /// </summary>
            SYSPREP_SCRIPT = 42L,

            /// <summary>
            /// Driver that was removed during streaming
            /// </summary>
            CLEANED_BAD_SERVICE = 43L,

            /// <summary>
            /// Device that was removed during streaming
            /// </summary>
            CLEANED_BAD_DEVICE = 44L,

            /// <summary>
            /// A new network protocol/adapter/service has been installed
            /// </summary>
            INSTALLED_NETWORK_COMPONENT = 45L,

            /// <summary>
            /// A  network protocol/adapter/service has been uninstalled
            /// </summary>
            UNINSTALLED_NETWORK_COMPONENT = 46L,

            /// <summary>
            /// A new network protocol/adapter/service failed to be installed
            /// </summary>
            FAILED_TO_INSTALL_NETWORK_COMPONENT = 47L,

            /// <summary>
            /// A  network protocol/adapter/service failed to be uninstalled
            /// </summary>
            FAILED_TO_UNINSTALL_NETWORK_COMPONENT = 48L,

            /// <summary>
            /// General Failure to download
            /// </summary>
            FAILED_TO_DOWNLOAD=49L,

            /// <summary>
            /// General Failure to upload
            /// </summary>
            FAILED_TO_UPLOAD=50L,

            /// <summary>
            /// Failure occurred when trying to process a hardlink 
            /// </summary>
            FAILED_TO_PROCESS_HARDLINK =51L,

            /// <summary>
            /// Failure read the trusted round trip
            /// </summary>
            CANNOT_VERIFY_TRUST= 52L,

            /// <summary>
            /// Failure - rebuild catroot ended in timeout.
            /// </summary>
            REBUILD_CATROOT_TIMEOUT_EXPIRED=53L,

            /// <summary>
            /// Failure - DxDiag --SaveTextReport (or MSInfo32 --nfo)
            /// </summary>
            FAILED_TO_COLLECT_SYSREPORT=54L,

            /// <summary>
            /// Failure - Running USMT (Scanstate.exe / Loadstate.exe)
            /// </summary>
            RUNNING_USMT_FAILED = 55L,

            /// <summary>
            /// Failure - operation is blocked by unattended processes
            /// </summary>
            OPERATION_BLOCKED_ACTION_REQUIRED = 56L,

            /// <summary>
            /// Failure - parsing MSI Database
            /// </summary>
            FAILED_PARSING_MSI_DATABASE = 57L,

            /// <summary>
            /// Failure - Execution of a compatibility shim (rebuild BCD or user shim)
            /// </summary>
            SHIM_EXECUTION_FAILED = 58L,

            /// <summary>
            /// Failure - Failed to prepare driver store for new machine
            /// </summary>
            FAILED_TO_PREPARE_DRIVER_STORE = 59L,

            /// <summary>
            /// Signals the restore of user-data slice has finished
            /// </summary>
            FINISH_RESTORE_USER_DATA=60L,

            /// <summary>
            /// A Post commit script is executed successfully prior to state preservation after commit
            /// </summary>
            POST_COMMIT_SCRIPT = 61L,

            /// <summary>
            /// Join domain operation finished
            /// </summary>
            JOIN_DOMAIN = 62L,

            /// <summary>
            /// Multiple file errors detected in a single process
            /// </summary>
            MULTIPLE_FILE_ERRORS = 63L,

            /// <summary>
            /// Failure encrypting a file in EFS
            /// </summary>
            FAILED_TO_ENCRYPT_FILE = 64L,

            /// <summary>
            /// Post provisioning script is executed
            /// </summary>
            POST_PROVISIONING_SCRIPT = 65L,

            /// <summary>
            /// Signals the provisioning operation has finished
            /// </summary>
            FINISH_PROVISIONING = 66L,

            /// <summary>
            /// Multiple file errors detected by the server
            /// </summary>
            MULTIPLE_FILE_ERRORS_IN_SERVER = 67L,

            /// <summary>
            /// Possible signature conflicts between modules on system
            /// </summary>
            POSSIBLE_SIGNATURE_MAP_CONFLICT = 68L,

            /// <summary>
            /// Pre VSS script is executed
            /// </summary>
            PRE_VSS_SCRIPT = 69L,

            /// <summary>
            /// Failed to clean a bad profile
            /// </summary>
            CLEANING_BAD_PROFILE_FAILED = 70L,

            /// <summary>
            /// Report client progress with details
            /// </summary>
            CLIENT_PROGRESS = 71L,

            /// <summary>
            /// Active bcd rebuild
            /// </summary>
            BCD_REBUILD = 72L,

            /// <summary>
            /// Restore operation query response
            /// </summary>
            RESTORE_OPERATION=74L,

            /// <summary>
            /// Migray operation query response
            /// </summary>
            MIGRATION_OPERATION=75L,

            /// <summary>
            /// Migration Warmup operation query response
            /// </summary>
            MIGRATION_WARMUP_OPERATION=76L,

            /// <summary>
            /// Provisioning operation query response
            /// </summary>
            PROVISIONING_OPERATION=77L,

            /// <summary>
            /// Layer assignment operation query response
            /// </summary>
            LAYER_ASSIGNMENT_OPERATION=78L,

            /// <summary>
            /// Restore user-data operation query response
            /// </summary>
            RESTORE_U_ONLY_OPERATION=79L,

            /// <summary>
            /// Rebase query response
            /// </summary>
            RESTORE_BILESS_REBASE_OPERATION=80L,

            /// <summary>
            /// Revert system-only operation query response
            /// </summary>
            REVERT_SYSTEM_ONLY_OPERATION=81L,

            /// <summary>
            /// Revert operation query response
            /// </summary>
            REVERT_OPERATION=82L,

            /// <summary>
            /// Capture layer operation query response
            /// </summary>
            CAPTURE_LAYER_OPERATION=83L,

            /// <summary>
            /// Post pivot scripts are executed
            /// </summary>
            POST_PIVOT_BARE_METAL_SCRIPT = 84L,

            /// <summary>
            /// Pre commit script is executed
            /// </summary>
            PRE_COMMIT_SCRIPT = 85L,

            /// <summary>
            /// client has waited a long time for a branch report to return
            /// </summary>
            EXCESSIVE_WAIT_BRANCH_REFLECTOR = 86L,

            /// <summary>
            /// informs that obsolete tls version is used
            /// </summary>
            UNSECURE_TLS_VERSION_USED = 87L,

            /// <summary>
            /// Provisioning Warmup operation query response
            /// </summary>
            PROVISIONING_WARMUP_OPERATION=88L,

        };

        /// <summary>
        /// Minor codes are grouped in blocks, each opened by a *_RANGE member whose number starts
        /// the block, e.g. the VSS block runs from 1000 and the hive sweep block from 1100.
        /// </summary>
        public enum MinorCode:ulong
        { 
            /// <summary>
            /// NONE sits below the first range start so it can never fall inside any block.
            /// </summary>
            NONE=999,
            /// <summary>
            /// VSS details take 1001 to 1099; the gap before 1050 and the jump to 1094 leave room
            /// for new VSS codes without leaving the block.
            /// </summary>
            VSS_FAILURE_RANGE =1000,
            VSS_FAILED_TO_INITIALIZE_COM = 1001,
            VSS_FAILED_TO_INITIALIZE_COM_SECURITY = 1002,
            VSS_FAILED_TO_CREATE_VSS_OBJECT = 1003,
            VSS_FAILED_TO_INITIALIZE_FOR_BACKUP = 1004,
            VSS_FAILED_TO_SET_BACKUP_STATE = 1005,
            VSS_FAILED_TO_GATHER_WRITER_METADATA = 1006,
            VSS_FAILED_TO_ADD_TO_SNAPSHOT_SET = 1007,
            VSS_FAILED_TO_PREPARE_FOR_BACKUP = 1008,
            VSS_FAILED_TO_DO_SNAPSHOT_SET = 1009,
            VSS_FAILED_TO_START_SNAPSHOT_SET = 1010,
            VSS_FAILED_TO_GET_SNAPSHOT_PROPERTIES = 1011,
            VSS_FAILED_TO_TAKE_MORE_THAN_ONE_SNAPSHOT = 1012,
            VSS_INSUFFICIENT_OUTPUT_BUFFER = 1013,
            VSS_INVALID_NUM_OF_VOLUMES = 1014,
            VSS_FAILED_TO_COMPLETE_BACKUP = 1015,
            VSS_FAILED_TO_CANCEL_VSS_OPERATION = 1016,
            VSS_FAILED_TO_GET_WRITER_METADATA_COUNT= 1017,
            VSS_FAILED_TO_GET_WRITER_METADATA = 1018,
            VSS_FAILED_TO_GET_IDENTITY = 1019,
            VSS_FAILED_TO_GET_FILE_COUNTS = 1020,
            VSS_FAILED_TO_GET_COMPONENT = 1021,
            VSS_FAILED_TO_GET_COMPONENT_INFO = 1022,
            VSS_FAILED_TO_ADD_COMPONENT = 1023,
            VSS_FAILED_TO_SET_CONTEXT = 1024,
            VSS_FAILED_TO_GATHER_WRITER_STATUS = 1025,
            VSS_FAILED_TO_GET_WRITER_STATUS_COUNT = 1026,
            VSS_FAILED_TO_GET_WRITER_STATUS = 1027,
            VSS_FAILED_TO_DELETE_SNAPSHOT = 1050,

            /// <summary>
            /// Critical system writer has failed - BSOD avoidance
            /// </summary>
            VSS_CRITICAL_WRITER_FAILED = 1094,

            /// <summary>
            /// Low disk space on volume - BSOD avoidance
            /// </summary>
            VSS_NOT_ENOUGH_DISK_SPACE = 1095,

            /// <summary>
            /// Failed fixing VSS (services stopped, fltmgr filters detached)
            /// </summary>
            VSS_FAILED_FIXING_VSS = 1096,

            /// <summary>
            /// There's no Disk Shadow Copy Service Provider MS_S59860E42_3928_440F_A6B6_7E0609AF4009
            /// </summary>
            VSS_SERVICE_IS_DISABLED = 1097,

            /// <summary>
            /// Disk Shadow Copy Provider MS_S59860E42_3928_440F_A6B6_7E0609AF4009 appear as disabled
            /// </summary>
            VSS_PROVIDER_SERVICE_IS_DISABLED = 1098,

            /// <summary>
            /// A VSS operation took too long and was interrupted
            /// </summary>
            VSS_TAKE_SNAPSHOT_TIMEOUT =1099,

            /// <summary>
            /// A new detail code must stay below the next block's start, here 1200.
            /// </summary>
            HIVE_SWEEP_FAILURE_RANGE=1100,
            HIVE_SWEEP_FAILED_TO_COPY_HIVES=1101,
            HIVE_SWEEP_FAILED_TO_UNLOAD_HIVES=1102,
            HIVE_SWEEP_FAILED_TO_LOAD_HIVES=1103,

            MACRO_EXPANDER_FAILURE_RANGE = 1200,
            MACRO_EXPANDER_FAILED_TO_QUERY_USERS = 1201,

            VSS_VALIDATION_ERROR_RANGE = 1300,
            VSS_VALIDATION_VSS_CORRUPTION = 1301,

            STREAMING_ERROR_RANGE =1400,
            STREAMING_FAILED_TO_SET_SHORT_NAME = 1401,
            STREAMING_FAILED_TO_DELIVER_FILE =1402,
            
            NOT_ENOUGH_DISK_SPACE_RANGE =1500,
            NOT_ENOUGH_DISK_SPACE_TO_COMPLETE_DOWNLOAD = 1501,

            FAILED_TO_VALIDATE_PENDING_SYSTEM_RANGE =1600,
            FAILED_TO_VALIDATE_PENDING_SYSTEM = 1601,

            /// <summary>
            /// Excessive waiting for branch reflector
            /// </summary>
            EXCESSIVE_WAIT_BRANCH_REFLECTOR_RANGE =1650,
            EXCESSIVE_WAIT_BRANCH_REFLECTOR_ABSENT=1651,
            EXCESSIVE_WAIT_BRANCH_REFLECTOR_CACHING=1652,
            EXCESSIVE_WAIT_BRANCH_REFLECTOR_BUSY=1653,

            /// <summary>
            /// Process execution failures take 1701 to 1703 as listed below.
            /// </summary>
            FAILED_TO_EXECUTE_PROCESS_RANGE = 1700,
            /// <summary>
            /// Operation returned error code different than 0
            /// </summary>
            FAILED_TO_EXECUTE_PROCESS_RETURNED_ERROR_CODE=1701,
            /// <summary>
            /// Await Exited thrown exception
            /// </summary>
            FAILED_TO_EXECUTE_PROCESS_UNEXPECTED_EXCEPTION=1702,
            /// <summary>
            /// Process did not exit in time
            /// </summary>
            FAILED_TO_EXECUTE_PROCESS_TIMEOUT_OCCURED=1703,

            FILE_LEVEL_RESTORE_RANGE=1800,
            FILE_LEVEL_RESTORE_COMPLETED_SUCCESSFULLY=1801,

            RUNNING_USMT_FAILED_RANGE=1900,
            RUNNING_USMT_TIMED_OUT=1901,

            /// <summary>
            /// This block starts at 1950, between the USMT block at 1900 and the sysprep block at
            /// 2000.
            /// </summary>
            BCDBOOT_FAILED_RANGE=1950,
            RUNNING_BCDBOOT_TIMED_OUT=1951,

            RUNNING_SYSPREP_FAILED_RANGE=2000,
            RUNNING_SYSPREP_TIMED_OUT=2001,

            /// <summary>
            /// Error caused by failure to prepare driver store for new machine
            /// </summary>
            FAILED_TO_PREPARE_DRIVER_STORE_RANGE = 2100,
            /// <summary>
            /// Error caused by failure for installing new drivers
            /// </summary>
            FAILED_TO_PREPARE_DRIVER_STORE_INSTALL = 2101,
            /// <summary>
            /// Error caused by failure for uninstalling removed driver
            /// </summary>
            FAILED_TO_PREPARE_DRIVER_STORE_UNINSTALL = 2102,
            /// <summary>
            /// Error caused by failure for publishing new driver store
            /// </summary>
            FAILED_TO_PREPARE_DRIVER_STORE_PUBLISH = 2103,
            /// <summary>
            /// Error caused by failure for unpublishing removed driver's store
            /// </summary>
            FAILED_TO_PREPARE_DRIVER_STORE_UNPUBLISH = 2104,

            /// <summary>
            /// Codes 2151 to 2163 are not ordered by outcome: successes, retriable and
            /// non-retriable errors for domain and workgroup are interleaved, so a test for success
            /// or retry needs the exact values rather than a numeric range.
            /// </summary>
            JOIN_DOMAIN_RANGE = 2150,
            JOIN_DOMAIN_NON_RETRIABLE_ERROR=2151,
            JOIN_DOMAIN_FAILED_TO_JOIN_WITH_OU_JOINING_WO_OU = 2152,
            JOIN_WORKGROUP_NON_RETRIABLE_ERROR=2153,
            JOIN_DOMAIN_NO_MORE_RETRIES = 2154,
            JOIN_WORKGROUP_NO_MORE_RETRIES = 2155,
            SUCCESSFULLY_JOINED_DOMAIN = 2156,
            SUCCESSFULLY_JOINED_WORKGROUP = 2157,
            JOIN_DOMAIN_ALREADY_JOINED_ERROR = 2158,
            JOIN_WORKGROUP_ALREADY_JOINED_ERROR = 2159,
            JOIN_DOMAIN_FAILED_TO_UNJOIN = 2160,
            JOIN_WORKGROUP_FAILED_TO_UNJOIN = 2161,
            JOIN_DOMAIN_RETRIABLE_ERROR = 2162,
            JOIN_WORKGROUP_RETRIABLE_ERROR = 2163,

            /// <summary>
            /// From here the blocks start on thousands (3000, 4000, 5000, 6000, 7000), leaving wide
            /// gaps for growth.
            /// </summary>
            OPERATION_BLOCKED_RANGE = 3000,
            OPERATION_BLOCKED_WU_REBOOT_REQUIRED = 3001,
            OPERATION_BLOCKED_PENDING_RENAMES_REBOOT_REQUIRED = 3002,
            UPLOAD_BLOCKED_UPDATES_DOWNLOADED_NOT_INSTALLED = 3003,

            MULTIPLE_FILE_ERRORS_RANGE=4000,
            MULTIPLE_FILE_ERRORS_EFS_FILE=4001,
            MULTIPLE_FILE_ERRORS_WIN32=4002,
            MULTIPLE_FILE_ERRORS_IO = 4003,
            MULTIPLE_FILE_ERRORS_OTHER=4004,

            POSSIBLE_SIGNATURE_MAP_CONFLICT_RANGE=5000,
            POSSIBLE_SIGNATURE_MAP_CONFLICT_FILES_ADDED_TO_BLACKLIST = 5001,

            FAILED_TO_COLLECT_SYSREPORT_RANGE=6000,
            FAILED_TO_COLLECT_SYSREPORT_TIMEOUT=6001,
            FAILED_TO_COLLECT_SYSREPORT_FILE_DOESNT_EXIST=6002,
            FAILED_TO_COLLECT_SYSREPORT_EXECUTION_FAILED = 6003,

            /// <summary>
            /// Progress steps 7001 to 7014 are reported as details of CLIENT_PROGRESS and do not
            /// mark failures.
            /// </summary>
            CLIENT_PROGRESS_RANGE=7000,
            CLIENT_PROGRESS_TOOK_VSS=7001,
            CLIENT_PROGRESS_INITIALIZING=7002,
            CLIENT_PROGRESS_DOWNLOADING_OBJECTS=7003,
            CLIENT_PROGRESS_FINALZING=7004,
            CLIENT_PROGRESS_CREATING_PIVOT=7005,
            CLIENT_PROGRESS_PENDING_BOOT=7006,
            CLIENT_PROGRESS_RUNNING_SHIMS=7007,
            CLIENT_PROGRESS_WAITING_FOR_PNP=7008,
            CLIENT_PROGRESS_WAITING_FOR_USMT=7009,
            CLIENT_PROGRESS_JOINING_DOMAIN=7010,
            CLIENT_PROGRESS_RUNNING_SCRIPTS=7011,
            CLIENT_PROGRESS_RESTARTING_MACHINE=7012,
            CLIENT_PROGRESS_CANCELLING_COMMIT_AND_CONNECTING = 7013,
            CLIENT_PROGRESS_RESUME_INITIALIZING = 7014
        };

        /// <summary>
        /// Filled only by Init and the three Init*RemoteCodes methods; a major code left out of
        /// them is not in the forwarded list.
        /// </summary>
        public static readonly List<MajorCode> RemoteCodes=new List<MajorCode>();

        /// <summary>
        /// No check stops a second call, so calling Init twice adds every code again and leaves
        /// duplicates in the list.
        /// </summary>
        public static void Init()
        {
            // The three groups do not overlap, so one Init gives each forwarded code exactly once;
            // the order only sets list order.
            InitStandardRemoteCodes();
            InitFailureRemoteCodes();
            InitCleanupRemoteCodes();
        }
        /// <summary>
        /// Operation outcomes, script runs and operation query responses;
        /// REVERT_SYSTEM_ONLY_OPERATION is not added here.
        /// </summary>
        public static void InitStandardRemoteCodes()
        {
            RemoteCodes.Add(MajorCode.START_STREAMING);
            RemoteCodes.Add(MajorCode.FINISH_STREAMING);
            RemoteCodes.Add(MajorCode.CANCELED_STREAMING);
            RemoteCodes.Add(MajorCode.UPGRADE_MIRAGE);
            RemoteCodes.Add(MajorCode.POST_MIGRATION_SCRIPT);
            RemoteCodes.Add(MajorCode.POST_PROVISIONING_SCRIPT);
            RemoteCodes.Add(MajorCode.POST_BI_UPDATE_SCRIPT);
            RemoteCodes.Add(MajorCode.POST_COMMIT_SCRIPT);
            RemoteCodes.Add(MajorCode.PRE_VSS_SCRIPT);
            RemoteCodes.Add(MajorCode.SYSPREP_SCRIPT);
            RemoteCodes.Add(MajorCode.FILE_LEVEL_RESTORE);
            RemoteCodes.Add(MajorCode.OLD_SERVER_MACHINE_VERSION);
            RemoteCodes.Add(MajorCode.FORGET_BASEIMAGE);
            RemoteCodes.Add(MajorCode.JOIN_DOMAIN);
            RemoteCodes.Add(MajorCode.RESTORE_OPERATION);
            RemoteCodes.Add(MajorCode.MIGRATION_OPERATION);
            RemoteCodes.Add(MajorCode.MIGRATION_WARMUP_OPERATION);
            RemoteCodes.Add(MajorCode.PROVISIONING_OPERATION);
            RemoteCodes.Add(MajorCode.LAYER_ASSIGNMENT_OPERATION);
            RemoteCodes.Add(MajorCode.RESTORE_U_ONLY_OPERATION);
            RemoteCodes.Add(MajorCode.RESTORE_BILESS_REBASE_OPERATION);
            RemoteCodes.Add(MajorCode.REVERT_OPERATION);
            RemoteCodes.Add(MajorCode.CAPTURE_LAYER_OPERATION);
            RemoteCodes.Add(MajorCode.POST_PIVOT_BARE_METAL_SCRIPT);
            RemoteCodes.Add(MajorCode.PRE_COMMIT_SCRIPT);
            RemoteCodes.Add(MajorCode.UNSECURE_TLS_VERSION_USED);
            RemoteCodes.Add(MajorCode.PROVISIONING_WARMUP_OPERATION);
        }
        /// <summary>
        /// Failures reported to the server; codes such as SYSTEM_TRAY_GENERAL_ERROR or
        /// FAILED_TO_PROCESS_HINT are left out and so are not forwarded.
        /// </summary>
        public static void InitFailureRemoteCodes()
        {
            RemoteCodes.Add(MajorCode.DESKTOP_SERVICE_GENERAL_ERROR);
            RemoteCodes.Add(MajorCode.VSS_FAILURE);
            RemoteCodes.Add(MajorCode.VSS_VALIDATION_ERROR);
            RemoteCodes.Add(MajorCode.MINIMAL_SET_FAILED_CONNECT_DRIVER);
            RemoteCodes.Add(MajorCode.MODIFICATION_FAILED_CONNECT_DRIVER);
            RemoteCodes.Add(MajorCode.FAILED_TO_SWEEP_HIVES);
            RemoteCodes.Add(MajorCode.FAILED_TO_EXPAND_POLICY);
            RemoteCodes.Add(MajorCode.FAILED_TO_PROCESS_DIRECTORY);
            RemoteCodes.Add(MajorCode.FAILED_TO_PROCESS_FILE);
            RemoteCodes.Add(MajorCode.FAILED_TO_VALIDATE_PENDING_SYSTEM);
            RemoteCodes.Add(MajorCode.STREAMING_ERROR);
            RemoteCodes.Add(MajorCode.FAILED_TO_DOWNLOAD);
            RemoteCodes.Add(MajorCode.FAILED_TO_UPLOAD);
            RemoteCodes.Add(MajorCode.CANNOT_VERIFY_TRUST);
            RemoteCodes.Add(MajorCode.REBUILD_CATROOT_TIMEOUT_EXPIRED);
            RemoteCodes.Add(MajorCode.FAILED_TO_COLLECT_SYSREPORT);
            RemoteCodes.Add(MajorCode.RUNNING_USMT_FAILED);
            RemoteCodes.Add(MajorCode.OPERATION_BLOCKED_ACTION_REQUIRED);
            RemoteCodes.Add(MajorCode.FAILED_TO_PREPARE_DRIVER_STORE);
            RemoteCodes.Add(MajorCode.NOT_ENOUGH_DISK_SPACE);
            RemoteCodes.Add(MajorCode.MULTIPLE_FILE_ERRORS);
            RemoteCodes.Add(MajorCode.SHIM_EXECUTION_FAILED);
            RemoteCodes.Add(MajorCode.FAILED_TO_ENCRYPT_FILE);
            RemoteCodes.Add(MajorCode.MULTIPLE_FILE_ERRORS_IN_SERVER);
            RemoteCodes.Add(MajorCode.FAILED_SET_SECURITY_ATTRIBUTES);
            RemoteCodes.Add(MajorCode.POSSIBLE_SIGNATURE_MAP_CONFLICT);
            RemoteCodes.Add(MajorCode.EXCESSIVE_WAIT_BRANCH_REFLECTOR);

            
        }
      

        /// <summary>
        /// Device, service and profile cleanup events done during streaming.
        /// </summary>
        public static void InitCleanupRemoteCodes()
        {
            RemoteCodes.Add(MajorCode.CLEANING_BAD_PROFILE_FAILED);
            RemoteCodes.Add(MajorCode.CLEANED_BAD_DEVICE);
            RemoteCodes.Add(MajorCode.CLEANED_BAD_SERVICE);
        }
    }
}
