/*
 * Binds individual filterable columns to shared handler bases. Each column is named by an
 * ElementProperties constant passed to ColumnSupportedActionsType, and each base is one of a small
 * set: numeric, multiple-numeric, string, date, time-span, bool, display-enum and image-version.
 * Every class here is an empty subclass whose only content is that attribute and a public
 * parameterless constructor, so all behaviour for a column is inherited from the chosen base. The
 * attribute argument and the base type together are the whole of each class; nothing in this code
 * reads the class name. The classes keep no state of their own, share none with each other and
 * need no particular order of construction.
 */
namespace Ralsalia.Common.Filter
{
    /// <summary>
    /// Binds TRANSACTION_PRE_LZ_TRANSFER_SIZE to the numeric base. Like every class in this file it
    /// adds no members, so changing how this column is handled means changing the base type named
    /// here, not editing the body.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.TRANSACTION_PRE_LZ_TRANSFER_SIZE)]
    public class TransactionPreLzTransferSizeSupportedActionsHandler : NumericSupportedActionsHandler
    {
        /// <summary>
        /// The explicit public parameterless constructor implicitly chains to the base's
        /// parameterless constructor. The base must therefore keep an accessible one, or this class
        /// and its siblings stop compiling. The body is empty, so any setup comes from
        /// NumericSupportedActionsHandler.
        /// </summary>
        public TransactionPreLzTransferSizeSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// TRANSACTION_ACTUAL_SIZE shares the numeric base with the other transaction size and savings
    /// columns around it. Moving just this one to a different base would make it diverge from its
    /// neighbours.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.TRANSACTION_ACTUAL_SIZE)]
    public class TransactionActualSizeSupportedActionsHandler : NumericSupportedActionsHandler
    {
        public TransactionActualSizeSupportedActionsHandler()
        { 
        }
    }

    /// <summary>
    /// TRANSACTION_BRANCH_REFLECTOR_TRANSFER_SIZE is another numeric transaction column. The
    /// attribute argument is the only thing that separates this class from the other numeric
    /// handlers nearby.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.TRANSACTION_BRANCH_REFLECTOR_TRANSFER_SIZE)]
    public class TransactionBranchReflectorTransferSizeSupportedActionsHandler : NumericSupportedActionsHandler
    {
        public TransactionBranchReflectorTransferSizeSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// The class is named TransactionSize, while the attribute names TRANSACTION_TOTAL_SIZE. The
    /// attribute argument is the only link to a column in this code, so renaming the class would
    /// leave the binding unchanged.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.TRANSACTION_TOTAL_SIZE)]
    public class TransactionSizeSupportedActionsHandler : NumericSupportedActionsHandler
    {
        public TransactionSizeSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// TRANSACTION_SAVINGS closes the run of transaction columns, all of which use
    /// NumericSupportedActionsHandler.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.TRANSACTION_SAVINGS)]
    public class TransactionSavingSupportedActionsHandler : NumericSupportedActionsHandler
    {
        public TransactionSavingSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// GROUP_ID uses the single-value numeric base. BASE_IMAGE_ID, ASSIGNMENT_ID and
    /// ASSIGNMENT_CVD_ID instead use MultipleNumericSupportedActionsHandler, so the two kinds of
    /// identifier column are not interchangeable. Switching one to the other's base changes
    /// whatever those bases do differently.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.GROUP_ID)]
    public class GroupIdSupportedActionsHandler : NumericSupportedActionsHandler
    {
        public GroupIdSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// GROUP_NAME is a free-text column on the string base, like most of the name, description and
    /// user columns in this file.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.GROUP_NAME)]
    public class GroupNameSupportedActionsHandler : StringSupportedActionsHandler
    {
        public GroupNameSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// BASE_IMAGE_ID is one of exactly three columns in this file on
    /// MultipleNumericSupportedActionsHandler; the other two are ASSIGNMENT_ID and
    /// ASSIGNMENT_CVD_ID. Every other id column uses the single numeric base.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.BASE_IMAGE_ID)]
    public class BaseImageIdSupportedActionsHandler : MultipleNumericSupportedActionsHandler
    {
        public BaseImageIdSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.BASE_IMAGE_NAME)]
    public class BaseImageNameSupportedActionsHandler : StringSupportedActionsHandler
    {
        public BaseImageNameSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.BASE_IMAGE_DESCRIPTION)]
    public class BaseImageDescriptionSupportedActionsHandler : StringSupportedActionsHandler
    {
        public BaseImageDescriptionSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// BASE_IMAGE_VERSION uses ImageVersionSupportedActionsHandler, which only this column and
    /// ASSIGNMENT_BASE_IMAGE_VERSION use. SERVER_VERSION and DRIVER_VERSION sit on the plain string
    /// base, so version columns here are not all handled the same way.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.BASE_IMAGE_VERSION)]
    public class BaseImageVersionSupportedActionsHandler : ImageVersionSupportedActionsHandler
    {
        public BaseImageVersionSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// BASE_IMAGE_CVD_NUMBER is numeric, matching COLLECTION_CVD_NUMBER further down.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.BASE_IMAGE_CVD_NUMBER)]
    public class BaseImageCvdNumberSupportedActionsHandler : NumericSupportedActionsHandler
    {
        public BaseImageCvdNumberSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.BASE_IMAGE_PENDING_CVD_NUMBER)]
    public class BaseImagePendingCvdNumberSupportedActionsHandler : NumericSupportedActionsHandler
    {
        public BaseImagePendingCvdNumberSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// BASE_IMAGE_COMPLIANCE is handled as a number, not as an enumeration or a flag. Its behaviour
    /// is whatever NumericSupportedActionsHandler provides.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.BASE_IMAGE_COMPLIANCE)]
    public class BaseImageComplianceSupportedActionsHandler : NumericSupportedActionsHandler
    {
        public BaseImageComplianceSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.BASE_IMAGE_FILES)]
    public class BaseImageFilesSupportedActionsHandler : NumericSupportedActionsHandler
    {
        public BaseImageFilesSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.BASE_IMAGE_SIZE)]
    public class BaseImageSizeSupportedActionsHandler : NumericSupportedActionsHandler
    {
        public BaseImageSizeSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.BASE_IMAGE_MACHINE_NAME)]
    public class BaseImageMachineNameSupportedActionsHandler : StringSupportedActionsHandler
    {
        public BaseImageMachineNameSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// The class name says OsName, but the attribute names BASE_IMAGE_MACHINE_OS_VERSION. The
    /// column bound is the version constant, handled by the display-enum base.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.BASE_IMAGE_MACHINE_OS_VERSION)]
    public class BaseImageMachineOsNameSupportedActionsHandler : DisplayEnumSupportedActionsHandler
    {
        public BaseImageMachineOsNameSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.BASE_IMAGE_LAYER_TYPE)]
    public class BaseImageLayerTypeSupportedActionsHandler : DisplayEnumSupportedActionsHandler
    {
        public BaseImageLayerTypeSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// BASE_IMAGE_LAPTOP goes through the display-enum base rather than
    /// BoolSupportedActionsHandler. The bool base is used elsewhere here for columns such as
    /// ASSIGNMENT_OBSOLETE and DRIVER_BOOT.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.BASE_IMAGE_LAPTOP)]
    public class BaseImageLaptopSupportedActionsHandler : DisplayEnumSupportedActionsHandler
    {
        public BaseImageLaptopSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.BASE_IMAGE_MACHINE_VENDOR_NAME)]
    public class BaseImageMachineVendorNameSupportedActionsHandler : StringSupportedActionsHandler
    {
        public BaseImageMachineVendorNameSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// BASE_IMAGE_DATE is one of the date columns. Like the task, assignment, report and driver
    /// date columns, it is bound to DateSupportedActionsHandler.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.BASE_IMAGE_DATE)]
    public class BaseImageDateSupportedActionsHandler : DateSupportedActionsHandler
    {
        public BaseImageDateSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.BASE_IMAGE_OS_LIC_TYPE)]
    public class BaseImageOsLicTypeSupportedActionsHandler : StringSupportedActionsHandler
    {
        public BaseImageOsLicTypeSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// BASE_IMAGE_INVISIBLE also uses the display-enum base rather than the bool one, the same
    /// choice as BASE_IMAGE_LAPTOP.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.BASE_IMAGE_INVISIBLE)]
    public class BaseImageInvisibleSupportedActionsHandler : DisplayEnumSupportedActionsHandler
    {
        public BaseImageInvisibleSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.COLLECTION_ID)]
    public class CollectionIdSupportedActionsHandler : NumericSupportedActionsHandler
    {
        public CollectionIdSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.COLLECTION_NAME)]
    public class CollectionNameSupportedActionsHandler : StringSupportedActionsHandler
    {
        public CollectionNameSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// COLLECTION_FILTER is bound to the string base, so its values go through the same handler as
    /// other text columns.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.COLLECTION_FILTER)]
    public class CollectionFilterSupportedActionsHandler : StringSupportedActionsHandler
    {
        public CollectionFilterSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.COLLECTION_DESCRIPTION)]
    public class CollectionDescriptionSupportedActionsHandler : StringSupportedActionsHandler
    {
        public CollectionDescriptionSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.COLLECTION_CVD_NUMBER)]
    public class CollectionCvdNumberSupportedActionsHandler : NumericSupportedActionsHandler
    {
        public CollectionCvdNumberSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.COLLECTION_ASSIGNMENT_NUMBER)]
    public class CollectionAssignmentNumberSupportedActionsHandler : NumericSupportedActionsHandler
    {
        public CollectionAssignmentNumberSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// COLLECTION_TYPE is a display-enum column, like the other type columns for assignments,
    /// reports, report containers and volumes.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.COLLECTION_TYPE)]
    public class CollectionTypeSupportedActionsHandler : DisplayEnumSupportedActionsHandler
    {
        public CollectionTypeSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.TASK_ID)]
    public class TaskIdSupportedActionsHandler : NumericSupportedActionsHandler
    {
        public TaskIdSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// TASK_NAME uses the display-enum base, not the string base that most name columns use.
    /// ASSIGNMENT_TASK_NAME below makes the same choice, so the two task-name columns stay
    /// consistent with each other.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.TASK_NAME)]
    public class TaskNameSupportedActionsHandler : DisplayEnumSupportedActionsHandler
    {
        /// <summary>
        /// The empty body, blank line aside, does the same as every other constructor here: it only
        /// chains to the base's parameterless constructor.
        /// </summary>
        public TaskNameSupportedActionsHandler()
        {
            
        }
    }

    [ColumnSupportedActionsType(ElementProperties.TASK_STATUS_TYPE)]
    public class TaskStatusTypeSupportedActionsHandler : DisplayEnumSupportedActionsHandler
    {
        public TaskStatusTypeSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// TASK_STATUS is on the string base, while TASK_STATUS_TYPE just above is on the display-enum
    /// base. The two status columns of a task are handled by different handlers.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.TASK_STATUS)]
    public class TaskStatusSupportedActionsHandler : StringSupportedActionsHandler
    {
        public TaskStatusSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.TASK_USER)]
    public class TaskUserSupportedActionsHandler : StringSupportedActionsHandler
    {
        public TaskUserSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.TASK_ENTITY)]
    public class TaskEntitySupportedActionsHandler : StringSupportedActionsHandler
    {
        public TaskEntitySupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// TASK_PROGRESS is numeric, so it inherits NumericSupportedActionsHandler's handling rather
    /// than any handling specific to progress.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.TASK_PROGRESS)]
    public class TaskProgressSupportedActionsHandler : NumericSupportedActionsHandler
    {
        public TaskProgressSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// TASK_START_TIME and TASK_END_TIME both use the date base, the same as ASSIGNMENT_START_TIME
    /// and ASSIGNMENT_END_TIME.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.TASK_START_TIME)]
    public class TaskStartTimeSupportedActionsHandler : DateSupportedActionsHandler
    {
        public TaskStartTimeSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.TASK_END_TIME)]
    public class TaskEndTimeSupportedActionsHandler : DateSupportedActionsHandler
    {
        public TaskEndTimeSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// These four classes carry a BiRulesDetails prefix, but their attributes use BI_RULES_
    /// constants. The attribute argument decides the column, whatever the class is called.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.BI_RULES_ID)]
    public class BiRulesDetailsIdSupportedActionsHandler : NumericSupportedActionsHandler
    {
        public BiRulesDetailsIdSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.BI_RULES_NAME)]
    public class BiRulesDetailsNameSupportedActionsHandler : StringSupportedActionsHandler
    {
        public BiRulesDetailsNameSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.BI_RULES_DESCRIPTION)]
    public class BiRulesDetailsDescriptionSupportedActionsHandler : StringSupportedActionsHandler
    {
        public BiRulesDetailsDescriptionSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.BI_RULES_DATE)]
    public class BiRulesDetailsDateSupportedActionsHandler : DateSupportedActionsHandler
    {
        public BiRulesDetailsDateSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// BI_RULES_STATUS is a display-enum column, unlike TASK_STATUS, which is on the string base.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.BI_RULES_STATUS)]
    public class BiRulesDetailsStatusSupportedActionsHandler : DisplayEnumSupportedActionsHandler
    {
        public BiRulesDetailsStatusSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// ASSIGNMENT_ID uses the multiple-numeric base, unlike the single numeric base used for
    /// TASK_ID, SERVER_ID and most other id columns.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.ASSIGNMENT_ID)]
    public class AssignmentIdSupportedActionsHandler : MultipleNumericSupportedActionsHandler
    {
        public AssignmentIdSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.ASSIGNMENT_START_TIME)]
    public class AssignmentStartTimeSupportedActionsHandler : DateSupportedActionsHandler
    {
        public AssignmentStartTimeSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.ASSIGNMENT_END_TIME)]
    public class AssignmentEndTimeSupportedActionsHandler : DateSupportedActionsHandler
    {
        public AssignmentEndTimeSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.ASSIGNMENT_USERNAME)]
    public class AssignmentUserNameSupportedActionsHandler : StringSupportedActionsHandler
    {
        public AssignmentUserNameSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// The class name uses Bi where the attribute names ASSIGNMENT_BASE_IMAGE_NAME. It is a string
    /// column, like BASE_IMAGE_NAME itself.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.ASSIGNMENT_BASE_IMAGE_NAME)]
    public class AssignmentBiNameSupportedActionsHandler : StringSupportedActionsHandler
    {
        public AssignmentBiNameSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// ASSIGNMENT_TASK_NAME mirrors TASK_NAME by using the display-enum base.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.ASSIGNMENT_TASK_NAME)]
    public class AssignmentTaskNameSupportedActionsHandler : DisplayEnumSupportedActionsHandler
    {
        public AssignmentTaskNameSupportedActionsHandler()
        {
            
        }
    }

    /// <summary>
    /// ASSIGNMENT_BASE_IMAGE_VERSION shares ImageVersionSupportedActionsHandler with
    /// BASE_IMAGE_VERSION, so both base image version columns are handled alike.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.ASSIGNMENT_BASE_IMAGE_VERSION)]
    public class AssignmentBiVersionSupportedActionsHandler : ImageVersionSupportedActionsHandler
    {
        public AssignmentBiVersionSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// ASSIGNMENT_CVD_ID is on the multiple-numeric base, while ASSIGNMENT_TASK_ID a few classes
    /// down is on the single numeric base. The two id columns of an assignment are handled
    /// differently.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.ASSIGNMENT_CVD_ID)]
    public class AssignmentCvdIdSupportedActionsHandler : MultipleNumericSupportedActionsHandler
    {
        public AssignmentCvdIdSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.ASSIGNMENT_CVD_NAME)]
    public class AssignmentCvdNameSupportedActionsHandler : StringSupportedActionsHandler
    {
        public AssignmentCvdNameSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// The class name ends in InputParser, but structurally it is the same as every
    /// SupportedActionsHandler sibling. It has the attribute, a numeric base and an empty
    /// constructor.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.ASSIGNMENT_TASK_ID)]
    public class AssignmentTaskIdInputParser : NumericSupportedActionsHandler
    {
        public AssignmentTaskIdInputParser()
        { 
        }
    }

    [ColumnSupportedActionsType(ElementProperties.ASSIGNMENT_STATUS)]
    public class AssignmentStatusSupportedActionsHandler : DisplayEnumSupportedActionsHandler
    {
        public AssignmentStatusSupportedActionsHandler()
        {    
        }
    }

    /// <summary>
    /// ASSIGNMENT_OBSOLETE uses BoolSupportedActionsHandler. Other columns on that base are
    /// SERVER_USE_SSL, DRIVER_BOOT, DRIVER_ENABLED and GATEWAY_SERVER_UP.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.ASSIGNMENT_OBSOLETE)]
    public class AssignmentObsoleteSupportedActionsHandler : BoolSupportedActionsHandler
    {
        public AssignmentObsoleteSupportedActionsHandler()
        {   
        }
    }

    [ColumnSupportedActionsType(ElementProperties.ASSIGNMENT_HARDWARE_VENDOR)]
    public class AssignmentHardwareVendorSupportedActionsHandler : StringSupportedActionsHandler
    {
        public AssignmentHardwareVendorSupportedActionsHandler()
        { 
        }
    }

    /// <summary>
    /// ASSIGNMENT_OS is a display-enum column, the same base used for
    /// BASE_IMAGE_MACHINE_OS_VERSION.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.ASSIGNMENT_OS)]
    public class AssignmentOsSupportedActionsHandler : DisplayEnumSupportedActionsHandler
    {
        public AssignmentOsSupportedActionsHandler()
        {  
        }
    }

    [ColumnSupportedActionsType(ElementProperties.ASSIGNMENT_TYPE)]
    public class AssignmentTypeSupportedActionsHandler : DisplayEnumSupportedActionsHandler
    {
        public AssignmentTypeSupportedActionsHandler()
        { 
        }
    }

    /// <summary>
    /// SERVER_ID is a single-value numeric column, like GATEWAY_SERVER_ID near the end of the file.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.SERVER_ID)]
    public class ServerIdSupportedActionsHandler : NumericSupportedActionsHandler
    {
        public ServerIdSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.SERVER_NAME)]
    public class ServerNameSupportedActionsHandler : StringSupportedActionsHandler
    {
        public ServerNameSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.SERVER_CONNECTIONS)]
    public class ServerConnectionsSupportedActionsHandler : NumericSupportedActionsHandler
    {
        public ServerConnectionsSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.SERVER_MAX_CONNECTIONS)]
    public class ServerMaxConnectionsSupportedActionsHandler : NumericSupportedActionsHandler
    {
        public ServerMaxConnectionsSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// SERVER_CPU, SERVER_USED_MEMORY and SERVER_TOTAL_RAM are all plain numeric columns, as are
    /// SERVER_CONNECTIONS and SERVER_MAX_CONNECTIONS above. None has a handler of its own.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.SERVER_CPU)]
    public class ServerCpuSupportedActionsHandler : NumericSupportedActionsHandler
    {
        public ServerCpuSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.SERVER_USED_MEMORY)]
    public class ServerUsedMemorySupportedActionsHandler : NumericSupportedActionsHandler
    {
        public ServerUsedMemorySupportedActionsHandler()
        {
        }                 
    }

    [ColumnSupportedActionsType(ElementProperties.SERVER_TOTAL_RAM)]
    public class ServerTotalRamSupportedActionsHandler : NumericSupportedActionsHandler
    {
        public ServerTotalRamSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// SERVER_UP uses the display-enum base, while GATEWAY_SERVER_UP uses the bool base. The two up
    /// columns are not handled the same way, so changing one does not change the other.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.SERVER_UP)]
    public class ServerUpSupportedActionsHandler : DisplayEnumSupportedActionsHandler
    {
        public ServerUpSupportedActionsHandler()
        {   
        }
    }

    /// <summary>
    /// SERVER_UPTIME is on TimeSpanSupportedActionsHandler. Only this column and
    /// GATEWAY_SERVER_UPTIME use that base.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.SERVER_UPTIME)]
    public class ServerUptimeSupportedActionsHandler : TimeSpanSupportedActionsHandler
    {
        public ServerUptimeSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// SERVER_USE_SSL is a bool column. Its body, like all the others, adds nothing to
    /// BoolSupportedActionsHandler.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.SERVER_USE_SSL)]
    public class ServerUseSslSupportedActionsHandler : BoolSupportedActionsHandler
    {
        public ServerUseSslSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// SERVER_PORT is numeric, as is GATEWAY_SERVER_PORT, so port columns share one handler kind.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.SERVER_PORT)]
    public class ServerPortSupportedActionsHandler : NumericSupportedActionsHandler
    {
        public ServerPortSupportedActionsHandler()
        {   
        }
    }

    /// <summary>
    /// Both certificate columns, SERVER_CERTIFICATE_SUB and SERVER_CERTIFICATE_ISSUER, are handled
    /// as text by the string base.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.SERVER_CERTIFICATE_SUB)]
    public class ServerCertSubSupportedActionsHandler : StringSupportedActionsHandler
    {
        public ServerCertSubSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.SERVER_CERTIFICATE_ISSUER)]
    public class ServerCertIssuerSupportedActionsHandler : StringSupportedActionsHandler
    {
        public ServerCertIssuerSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// SERVER_VERSION is on the string base, not on ImageVersionSupportedActionsHandler.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.SERVER_VERSION)]
    public class ServerVersionSupportedActionsHandler : StringSupportedActionsHandler
    {
        public ServerVersionSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.REPORT_ID)]
    public class ReportIdSupportedActionsHandler : NumericSupportedActionsHandler
    {
        public ReportIdSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.REPORT_USER)]
    public class ReportUserSupportedActionsHandler : StringSupportedActionsHandler
    {
        public ReportUserSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.REPORT_NAME)]
    public class ReportNameSupportedActionsHandler : StringSupportedActionsHandler
    {
        public ReportNameSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.REPORT_DETAILS)]
    public class ReportDetailsSupportedActionsHandler : StringSupportedActionsHandler
    {
        public ReportDetailsSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// REPORT_CREATED is a date column, as are REPORT_CONTAINER_CREATED and
    /// REPORT_CONTAINER_LAST_MODIFIED below.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.REPORT_CREATED)]
    public class ReportCreationSupportedActionsHandler : DateSupportedActionsHandler
    {
        public ReportCreationSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// REPORT_TYPE and REPORT_STATUS both use the display-enum base.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.REPORT_TYPE)]
    public class ReportTypeSupportedActionsHandler : DisplayEnumSupportedActionsHandler
    {
        public ReportTypeSupportedActionsHandler()
        {
        }
    }   

    [ColumnSupportedActionsType(ElementProperties.REPORT_STATUS)]
    public class ReportStatusSupportedActionsHandler : DisplayEnumSupportedActionsHandler
    {
        public ReportStatusSupportedActionsHandler()
        { 
        }
    }

    /// <summary>
    /// REPORT_WEBCONTAINER_ID and REPORT_CONTAINER_ID are both single numeric ids, each bound by
    /// its own attribute constant.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.REPORT_WEBCONTAINER_ID)]
    public class ReportWebContainerIdSupportedActionsHandler : NumericSupportedActionsHandler
    {
        public ReportWebContainerIdSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.REPORT_WEBCONTAINER_NAME)]
    public class ReportWebContainerNameSupportedActionsHandler : StringSupportedActionsHandler
    {
        public ReportWebContainerNameSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.REPORT_CONTAINER_ID)]
    public class ReportContainerIdSupportedActionsHandler : NumericSupportedActionsHandler
    {
        public ReportContainerIdSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// REPORT_CONTAINER_SCHEDULE is bound to the numeric base, so a schedule is handled as a number
    /// here rather than as a date or a time span.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.REPORT_CONTAINER_SCHEDULE)]
    public class ReportContainerScheduleSupportedActionsHandler : NumericSupportedActionsHandler
    {
        public ReportContainerScheduleSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.REPORT_CONTAINER_NAME)]
    public class ReportContainerNameSupportedActionsHandler : StringSupportedActionsHandler
    {
        public ReportContainerNameSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.REPORT_CONTAINER_CREATED)]
    public class ReportContainerCreationSupportedActionsHandler : DateSupportedActionsHandler
    {
        public ReportContainerCreationSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// REPORT_CONTAINER_CREATED_BY is a text column on the string base, like REPORT_USER.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.REPORT_CONTAINER_CREATED_BY)]
    public class ReportContainerCreatedBySupportedActionsHandler : StringSupportedActionsHandler
    {
        public ReportContainerCreatedBySupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.REPORT_CONTAINER_TYPE)]
    public class ReportContainerTypeSupportedActionsHandler : DisplayEnumSupportedActionsHandler
    {
        public ReportContainerTypeSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// REPORT_CONTAINER_LAST_MODIFIED uses the date base. The stray whitespace after its
    /// constructor has no effect.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.REPORT_CONTAINER_LAST_MODIFIED)]
    public class ReportContainerLastModifiedSupportedActionsHandler : DateSupportedActionsHandler
    {
        public ReportContainerLastModifiedSupportedActionsHandler()
        {
        }    
    }

    [ColumnSupportedActionsType(ElementProperties.REPORT_CONTAINER_DETAILS)]
    public class ReportContainerDetailsSupportedActionsHandler : StringSupportedActionsHandler
    {
        public ReportContainerDetailsSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.VOLUME_ID)]
    public class VolumeIdSupportedActionsHandler : NumericSupportedActionsHandler
    {
        public VolumeIdSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.VOLUME_NAME)]
    public class VolumeNameSupportedActionsHandler : StringSupportedActionsHandler
    {
        public VolumeNameSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.VOLUME_PATH)]
    public class VolumePathSupportedActionsHandler : StringSupportedActionsHandler
    {
        public VolumePathSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.VOLUME_DESCRIPTION)]
    public class VolumeDescSupportedActionsHandler : StringSupportedActionsHandler
    {
        public VolumeDescSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// VOLUME_CAPACITY, VOLUME_FREE_SPACE and VOLUME_CVDS are all numeric columns, with nothing
    /// specific to volumes added.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.VOLUME_CAPACITY)]
    public class VolumeCapSupportedActionsHandler : NumericSupportedActionsHandler
    {
        public VolumeCapSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.VOLUME_FREE_SPACE)]
    public class VolumeFreeSupportedActionsHandler : NumericSupportedActionsHandler
    {
        public VolumeFreeSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.VOLUME_CVDS)]
    public class VolumeCvdSupportedActionsHandler : NumericSupportedActionsHandler
    {
        public VolumeCvdSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// VOLUME_STATE and VOLUME_USER_STATE are separate display-enum columns, each bound by its own
    /// attribute.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.VOLUME_STATE)]
    public class VolumeStateSupportedActionsHandler : DisplayEnumSupportedActionsHandler
    {
        public VolumeStateSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.VOLUME_USER_STATE)]
    public class VolumeUserStateSupportedActionsHandler : DisplayEnumSupportedActionsHandler
    {
        public VolumeUserStateSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// VOLUME_VOLUME_TYPE is used as the constant stands, and its display-enum base matches the
    /// other type columns.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.VOLUME_VOLUME_TYPE)]
    public class VolumeVolumeTypeSupportedActionsHandler : DisplayEnumSupportedActionsHandler
    {
        public VolumeVolumeTypeSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// PROFILE_ID is a single numeric id, and PROFILE_NAME and PROFILE_DESCRIPTION that follow are
    /// on the string base.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.PROFILE_ID)]
    public class ProfileIdSupportedActionsHandler : NumericSupportedActionsHandler
    {
        public ProfileIdSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.PROFILE_NAME)]
    public class ProfileNameSupportedActionsHandler : StringSupportedActionsHandler
    {
        public ProfileNameSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.PROFILE_DESCRIPTION)]
    public class ProfileDescriptionSupportedActionsHandler : StringSupportedActionsHandler
    {
        public ProfileDescriptionSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.DRIVER_ID)]
    public class DriverIdSupportedActionsHandler : NumericSupportedActionsHandler
    {
        public DriverIdSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.DRIVER_CLASS_NAME)]
    public class DriverClassNameSupportedActionsHandler : StringSupportedActionsHandler
    {
        public DriverClassNameSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.DRIVER_INF_NAME)]
    public class DriverInfNameSupportedActionsHandler : StringSupportedActionsHandler
    {
        public DriverInfNameSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// DRIVER_CLASS_GUID is on the string base, so the value is handled as text rather than through
    /// a dedicated identifier handler.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.DRIVER_CLASS_GUID)]
    public class DriverClassGuidSupportedActionsHandler : StringSupportedActionsHandler
    {
        public DriverClassGuidSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// DRIVER_BOOT uses BoolSupportedActionsHandler, the same base as DRIVER_ENABLED below.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.DRIVER_BOOT)]
    public class DriverBootSupportedActionsHandler : BoolSupportedActionsHandler
    {
        public DriverBootSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// The class name is DriverDateupportedActionsHandler as written. Any code that refers to the
    /// type by name must use this exact spelling, while the column binding comes from DRIVER_DATE.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.DRIVER_DATE)]
    public class DriverDateupportedActionsHandler : DateSupportedActionsHandler
    {
        public DriverDateupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.DRIVER_IMPORT_DATE)]
    public class DriverImportDateSupportedActionsHandler : DateSupportedActionsHandler
    {
        public DriverImportDateSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// DRIVER_PROVIDER, DRIVER_VERSION and DRIVER_PLATFORMS are all string columns.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.DRIVER_PROVIDER)]
    public class DriverProviderSupportedActionsHandler : StringSupportedActionsHandler
    {
        public DriverProviderSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.DRIVER_VERSION)]
    public class DriverVersionSupportedActionsHandler : StringSupportedActionsHandler
    {
        public DriverVersionSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.DRIVER_PLATFORMS)]
    public class DriverPlatformSupportedActionsHandler : StringSupportedActionsHandler
    {
        public DriverPlatformSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// The DRIVER_PNPIDS values are matched as text.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.DRIVER_PNPIDS)]
    public class DriverPnpIdsSupportedActionsHandler : StringSupportedActionsHandler
    {
        /// <summary>
        /// Nothing is added on top of StringSupportedActionsHandler; the constructor only chains to
        /// the base.
        /// </summary>
        public DriverPnpIdsSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// DRIVER_ENABLED is the second driver column on the bool base, after DRIVER_BOOT.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.DRIVER_ENABLED)]
    public class DriverEnabledSupportedActionsHandler : BoolSupportedActionsHandler
    {
        public DriverEnabledSupportedActionsHandler()
        {
        }
    }    

    /// <summary>
    /// GATEWAY_SERVER_ID starts the gateway columns, which largely repeat the server columns' base
    /// choices: numeric ids, ports, connections and CPU, a string name and a time-span uptime.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.GATEWAY_SERVER_ID)]
    public class GatewayServerIdSupportedActionsHandler : NumericSupportedActionsHandler
    {
        public GatewayServerIdSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.GATEWAY_SERVER_NAME)]
    public class GatewayServerNameSupportedActionsHandler : StringSupportedActionsHandler
    {
        public GatewayServerNameSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.GATEWAY_SERVER_CONFIG_PORT)]
    public class GatewayServerConfigPortSupportedActionsHandler : NumericSupportedActionsHandler
    {
        public GatewayServerConfigPortSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// GATEWAY_SERVER_UP is on the bool base, which is the one gateway column that does not follow
    /// its server counterpart, SERVER_UP on display-enum.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.GATEWAY_SERVER_UP)]
    public class GatewayServerUpSupportedActionsHandler : BoolSupportedActionsHandler
    {
        public GatewayServerUpSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// GATEWAY_SERVER_UPTIME shares TimeSpanSupportedActionsHandler with SERVER_UPTIME.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.GATEWAY_SERVER_UPTIME)]
    public class GatewayServerUptimeSupportedActionsHandler : TimeSpanSupportedActionsHandler
    {
        public GatewayServerUptimeSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// GATEWAY_SERVER_MIRAGE_SERVER is bound to the string base, so the value is handled as text.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.GATEWAY_SERVER_MIRAGE_SERVER)]
    public class GatewayServerMirageServerSupportedActionsHandler : StringSupportedActionsHandler
    {
        public GatewayServerMirageServerSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// GATEWAY_SERVER_PORT is numeric, separate from GATEWAY_SERVER_CONFIG_PORT above, which is
    /// also numeric.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.GATEWAY_SERVER_PORT)]
    public class GatewayServerPortSupportedActionsHandler : NumericSupportedActionsHandler
    {
        public GatewayServerPortSupportedActionsHandler()
        {
        }
    }

    [ColumnSupportedActionsType(ElementProperties.GATEWAY_SERVER_CONNECTIONS)]
    public class GatewayServerConnectionsSupportedActionsHandler : NumericSupportedActionsHandler
    {
        public GatewayServerConnectionsSupportedActionsHandler()
        {
        }
    }

    /// <summary>
    /// GATEWAY_SERVER_CPU is the last column bound here and uses the numeric base, like SERVER_CPU.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.GATEWAY_SERVER_CPU)]
    public class GatewayServerCpuSupportedActionsHandler : NumericSupportedActionsHandler
    {
        public GatewayServerCpuSupportedActionsHandler()
        {
        }
    }    
}
