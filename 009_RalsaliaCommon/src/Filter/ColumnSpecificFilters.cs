/*
 * Maps each filterable column key from ElementProperties to the set of filter operators that
 * column accepts, by declaring one small handler class per key and marking it with
 * ColumnSupportedActionsType. Almost every class has an empty body and inherits its operators from
 * a shared base: the numeric, multiple numeric, string, date, time span, boolean, display enum,
 * image version or AD handler. The handler for EVENT_LONG_DESCRIPTION is the exception: it
 * implements IFilterSupportedActionsHandler itself and lists only Contains. To change which
 * operators a column allows, change its base class. To cover a new column, add a class whose
 * attribute names the new key.
 */
using System.Collections.Generic;

namespace Ralsalia.Common.Filter
{
    /// <summary>
    /// The attribute argument, not the class name, names the column this handler serves. The empty
    /// body means the column gets exactly the operators NumericSupportedActionsHandler supplies,
    /// and the same holds for each empty class below with its own base.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.CONTAINER_DOWNLOAD_TOTAL_BYTE_DONE)]
    public class ContainerDownloadTotalByteDoneSupportedActionsHandler: NumericSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CONTAINER_UPLOAD_TOTAL_FILE_COUNT)]
    public class ContainerUploadTotalFileCountSupportedActionsHandler: NumericSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CONTAINER_DOWNLOAD_TOTAL_FILE_COUNT)]
    public class ContainerDownloadTotalFileCountSupportedActionsHandler : NumericSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CONTAINER_UPLOAD_TOTAL_FILE_DONE)]
    public class ContainerUploadTotalFileDoneSupportedActionsHandler: NumericSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CONTAINER_DOWNLOAD_TOTAL_FILE_DONE)]
    public class ContainerDownloadTotalFileDoneSupportedActionsHandler: NumericSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CONTAINER_OPERATION_PROGRESS)]
    public class ContainerOperationProgressSupportedActionsHandler: NumericSupportedActionsHandler { }

    /// <summary>
    /// Time columns such as this one take the date base. They share one operator set with every
    /// other date-based column here, including CVD_UPLOAD_TIME, EVENT_LASTDATE and the transaction
    /// start and end times, so changing DateSupportedActionsHandler changes all of them at once.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.CONTAINER_DOWNLOAD_TIME)]
    public class ContainerDownloadTimeSupportedActionsHandler: DateSupportedActionsHandler { }

	/// <summary>
	/// The three container AD columns (group, organizational unit, domain) share
	/// AdSupportedActionsHandler with their CVD_CONTAINER_AD counterparts further down, rather than
	/// using the plain string base that the other name columns use.
	/// </summary>
	[ColumnSupportedActionsType(ElementProperties.CONTAINER_AD_GROUP_NAME)]
	public class ContainerAdGroupSupportedActionsHandler : AdSupportedActionsHandler { }

	[ColumnSupportedActionsType(ElementProperties.CONTAINER_AD_ORGANIZATIONAL_UNIT_NAME)]
	public class ContainerAdOrganizationalUnitSupportedActionsHandler : AdSupportedActionsHandler { }

	[ColumnSupportedActionsType(ElementProperties.CONTAINER_AD_DOMAIN_NAME)]
	public class ContainerAdDomainSupportedActionsHandler : AdSupportedActionsHandler { }

    /// <summary>
    /// CONTAINER_OS_LIC_TYPE and CVD_OS_LIC_TYPE both use the string base, so a license type is
    /// filtered with the same operators as the name columns.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.CONTAINER_OS_LIC_TYPE)]
    public class ContainerOsLicTypeSupportedActionsHandler : StringSupportedActionsHandler { }

	[ColumnSupportedActionsType(ElementProperties.POLICY_ID)]
    public class PolicyIdSupportedActionsHandler : NumericSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.POLICY_NAME)]
    public class PolicyNameSupportedActionsHandler : StringSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.POLICY_DESCRIPTION)]
    public class PolicyDescriptionSupportedActionsHandler : StringSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.POLICY_DATE)]
    public class PolicyDateSupportedActionsHandler : DateSupportedActionsHandler { }

    /// <summary>
    /// Policy and image version columns use ImageVersionSupportedActionsHandler.
    /// CVD_CONTAINER_VERSION and CVD_CONTAINER_PRODUCT_VERSION use the string base, and the
    /// transaction major and minor versions use the numeric base, so version-named columns inherit
    /// from three different bases.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.POLICY_VERSION)]
    public class PolicyVersionSupportedActionsHandler : ImageVersionSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.POLICY_CVD_NUMBER)]
    public class PolicyCvdNumberSupportedActionsHandler : NumericSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.POLICY_REF_CVD_NUMBER)]
	public class PolicyRefCvdNumberSupportedActionsHandler : NumericSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.POLICY_IMAGE_MANAGEMENT_ONLY)]
    public class PolicyImageManagementOnlySupportedActionsHandler : BoolSupportedActionsHandler { }

    /// <summary>
    /// CVD_ID takes MultipleNumericSupportedActionsHandler, while CVD_POLICY_ID, CVD_CONTAINER_ID
    /// and most other id columns take NumericSupportedActionsHandler. A new id column gets
    /// whichever operator set the chosen base defines, so pick the base deliberately.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.CVD_ID)]
    public class CvdIdSupportedActionsHandler : MultipleNumericSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CVD_POLICY_ID)]
    public class CvdPolicyIdSupportedActionsHandler : NumericSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CVD_NAME)]
    public class CvdNameSupportedActionsHandler : StringSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CVD_CONTAINER_AD_GROUP_NAME)]
    public class CvdAdGroupSupportedActionsHandler : AdSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CVD_CONTAINER_AD_ORGANIZATIONAL_UNIT_NAME)]
    public class CvdAdOrganizationalUnitSupportedActionsHandler : AdSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CVD_CONTAINER_AD_DOMAIN_NAME)]
    public class CvdAdDomainSupportedActionsHandler : AdSupportedActionsHandler { }
    
	[ColumnSupportedActionsType(ElementProperties.CVD_POLICY_NAME)]
    public class CvdPolicyNameSupportedActionsHandler : StringSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CVD_POLICY_VERSION)]
    public class CvdPolicyVersionSupportedActionsHandler : ImageVersionSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CVD_UPLOAD_TIME)]
    public class CvdUploadTimeSupportedActionsHandler : DateSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CVD_MACHINE_VERSION)]
    public class CvdMachineVersionSupportedActionsHandler : ImageVersionSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CVD_SIZE)]
    public class CvdSizeSupportedActionsHandler : NumericSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CVD_FILE_COUNT)]
    public class CvdFileCountSupportedActionsHandler : NumericSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CVD_CONTAINER)]
    public class CvdContainerSupportedActionsHandler : NumericSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CVD_COMPLIANCE)]
    public class CvdComplianceSupportedActionsHandler : NumericSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CVD_PENDING_BASE_IMAGE_NAME)]
    public class CvdPendingBaseImageNameSupportedActionsHandler : StringSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CVD_PENDING_BASE_IMAGE_VERSION)]
    public class CvdPendingBaseImageVersionSupportedActionsHandler : ImageVersionSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CVD_ACTUAL_BASE_IMAGE_NAME)]
    public class CvdActualBaseImageNameSupportedActionsHandler : StringSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CVD_ACTUAL_BASE_IMAGE_VERSION)]
    public class CvdActualBaseImageVersionSupportedActionsHandler : ImageVersionSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CVD_ACTUAL_BASE_IMAGE_ID)]
    public class CvdActualBaseImageIdSupportedActionsHandler : MultipleNumericSupportedActionsHandler { }

    /// <summary>
    /// CVD_PENDING_BASE_IMAGE_ID uses the single numeric base, unlike CVD_ACTUAL_BASE_IMAGE_ID just
    /// above, which uses the multiple numeric base. The two image id columns therefore inherit from
    /// different bases.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.CVD_PENDING_BASE_IMAGE_ID)]
    public class CvdPendingBaseImageIdSupportedActionsHandler : NumericSupportedActionsHandler { }

    /// <summary>
    /// The flag columns from here through CVD_ALARM_STATE use BoolSupportedActionsHandler.
    /// POLICY_IMAGE_MANAGEMENT_ONLY, CVD_IMAGE_MANAGEMENT_ONLY, CVD_DOWNLOAD_STATUS and EVENT_ACK
    /// use the same base.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.CVD_IS_REFERENCE)]
    public class CvdIsReferenceSupportedActionsHandler : BoolSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CVD_WEB_BLOCKED)]
    public class CvdWebBlockedSupportedActionsHandler : BoolSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CVD_ALARM_STATE)]
    public class CvdAlarmStateSupportedActionsHandler : BoolSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CVD_CONTAINER_USERNAME)]
    public class CvdContainerUsernameSupportedActionsHandler : StringSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CVD_USERNAME)]
    public class CvdUsernameSupportedActionsHandler : StringSupportedActionsHandler { }

    /// <summary>
    /// The class name does not follow the key here: CVD_USERS_NAME maps to
    /// CvdProfileUsernameSupportedActionsHandler. Search by the attribute key, not the class name,
    /// when locating a column's handler.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.CVD_USERS_NAME)]
    public class CvdProfileUsernameSupportedActionsHandler : StringSupportedActionsHandler { }

    /// <summary>
    /// The eight CVD_CONTAINER upload and download byte and file counters all take the numeric
    /// base. The CONTAINER_ counters at the top of the file do the same for their own keys.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.CVD_CONTAINER_UPLOAD_TOTAL_BYTE_COUNT)]
    public class CvdContainerUploadTotalByteCountSupportedActionsHandler : NumericSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CVD_CONTAINER_UPLOAD_TOTAL_BYTE_DONE)]
    public class CvdContainerUploadTotalByteDoneSupportedActionsHandler : NumericSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CVD_CONTAINER_UPLOAD_TOTAL_FILE_COUNT)]
    public class CvdContainerUploadTotalFileCountSupportedActionsHandler : NumericSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CVD_CONTAINER_UPLOAD_TOTAL_FILE_DONE)]
    public class CvdContainerUploadTotalFileDoneSupportedActionsHandler : NumericSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CVD_CONTAINER_DOWNLOAD_TOTAL_BYTE_COUNT)]
    public class CvdContainerDownloadTotalByteCountSupportedActionsHandler : NumericSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CVD_CONTAINER_DOWNLOAD_TOTAL_BYTE_DONE)]
    public class CvdContainerDownloadTotalByteDoneSupportedActionsHandler : NumericSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CVD_CONTAINER_DOWNLOAD_TOTAL_FILE_COUNT)]
    public class CvdContainerDownloadTotalFileCountSupportedActionsHandler : NumericSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CVD_CONTAINER_DOWNLOAD_TOTAL_FILE_DONE)]
    public class CvdContainerDownloadTotalFileDoneSupportedActionsHandler : NumericSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CVD_VOLUME)]
    public class CvdVolumeSupportedActionsHandler : StringSupportedActionsHandler { }

	[ColumnSupportedActionsType(ElementProperties.CVD_VENDOR)]
	public class CvdContainerVendorSupportedActionsHandler : StringSupportedActionsHandler {}

	/// <summary>
	/// OS version, laptop, proxy and connection state are filtered through
	/// DisplayEnumSupportedActionsHandler. Event type and severity, and transaction and
	/// subtransaction type and status, use the same base.
	/// </summary>
	[ColumnSupportedActionsType(ElementProperties.CVD_OS_VERSION)]
	public class CvdContainerOsSupportedActionsHandler : DisplayEnumSupportedActionsHandler {}

	[ColumnSupportedActionsType(ElementProperties.CVD_CONTAINER_LAPTOP)]
	public class CvdContainerLaptopSupportedActionsHandler : DisplayEnumSupportedActionsHandler {}

	[ColumnSupportedActionsType(ElementProperties.CVD_CONTAINER_PROXY)]
	public class CvdContainerProxySupportedActionsHandler : DisplayEnumSupportedActionsHandler {}

	[ColumnSupportedActionsType(ElementProperties.CVD_CONTAINER_MODEL_NAME)]
	public class CvdContainerModelSupportedActionsHandler : StringSupportedActionsHandler {}

    [ColumnSupportedActionsType(ElementProperties.CVD_CONTAINER_ID)]
    public class CvdContainerIdSupportedActionsHandler : NumericSupportedActionsHandler { }
    
	[ColumnSupportedActionsType(ElementProperties.CVD_IMAGE_MANAGEMENT_ONLY)]
	public class CvdImageManagementOnlySupportedActionsHandler : BoolSupportedActionsHandler {}
     
	[ColumnSupportedActionsType(ElementProperties.CVD_CONTAINER_VERSION)]
	public class CvdContainerVersionSupportedActionsHandler : StringSupportedActionsHandler {} 
     
	[ColumnSupportedActionsType(ElementProperties.CVD_CONTAINER_PRODUCT_VERSION)]
	public class CvdContainerProductVersionSupportedActionsHandler : StringSupportedActionsHandler {}

	[ColumnSupportedActionsType(ElementProperties.CVD_CONTAINER_DOWNLOAD_TIME)]
	public class CvdContainerDownloadTimeSupportedActionsHandler : DateSupportedActionsHandler {}

	[ColumnSupportedActionsType(ElementProperties.CVD_CONTAINER_CONNECT_TIME)]
	public class CvdContainerConnectTimeSupportedActionsHandler : DateSupportedActionsHandler {}
       
	[ColumnSupportedActionsType(ElementProperties.CVD_CONTAINER_CONNECTION_STATE)]
	public class CvdContainerStateSupportedActionsHandler : DisplayEnumSupportedActionsHandler {}

	[ColumnSupportedActionsType(ElementProperties.CVD_CONTAINER_OPERATION_PROGRESS)]
	public class CvdContainerOperationProgressSupportedActionsHandler : NumericSupportedActionsHandler {}

	/// <summary>
	/// CVD_NET_RATE is numeric, while CVD_IP_ADDRESS_V4 below is a string column, so an address is
	/// matched with the string base's operators.
	/// </summary>
	[ColumnSupportedActionsType(ElementProperties.CVD_NET_RATE)]
	public class CvdNetRateSupportedActionsHandler : NumericSupportedActionsHandler {} 
      
	[ColumnSupportedActionsType(ElementProperties.CVD_IP_ADDRESS_V4)]
	public class CvdIpAddressV4SupportedActionsHandler : StringSupportedActionsHandler {}
      
	/// <summary>
	/// The branch reflector pair splits by value kind: the name takes the string base and the id
	/// takes the numeric base.
	/// </summary>
	[ColumnSupportedActionsType(ElementProperties.CVD_BRANCH_REFLECTOR_NAME)]
	public class CvdBrNameSupportedActionsHandler : StringSupportedActionsHandler {}

	[ColumnSupportedActionsType(ElementProperties.CVD_BRANCH_REFLECTOR_ID)]
	public class CvdBrIdSupportedActionsHandler : NumericSupportedActionsHandler {}
      
	[ColumnSupportedActionsType(ElementProperties.CVD_COMMENT)]
	public class CvdCommentSupportedActionsHandler : StringSupportedActionsHandler {} 

	[ColumnSupportedActionsType(ElementProperties.CVD_OS_LIC_TYPE)]
	public class CvdOsLicTypeSupportedActionsHandler : StringSupportedActionsHandler { }

    [ColumnSupportedActionsType(ElementProperties.CVD_ASSIGN_DATE)]
    public class CvdAssignDateSupportedActionsHandler : DateSupportedActionsHandler { }

	[ColumnSupportedActionsType(ElementProperties.CVD_ARCHIVE_DATE)]
	public class CvdArchiveDateSupportedActionsHandler : DateSupportedActionsHandler { }

	/// <summary>
	/// CVD_DOWNLOAD_STATUS is handled as a boolean column. Its class name differs from the key, and
	/// the key in the attribute is what ties the handler to the column.
	/// </summary>
	[ColumnSupportedActionsType(ElementProperties.CVD_DOWNLOAD_STATUS)]
	public class CvdDownloadOnlyMigrationStatusSupportedActionsHandler : BoolSupportedActionsHandler { }

	[ColumnSupportedActionsType(ElementProperties.EVENT_ID)]
	public class EventIdSupportedActionsHandler : NumericSupportedActionsHandler {}

	/// <summary>
	/// Event type and severity are display-enum columns, while the short and long description codes
	/// below are numeric.
	/// </summary>
	[ColumnSupportedActionsType(ElementProperties.EVENT_TYPE)]
	public class EventTypeSupportedActionsHandler : DisplayEnumSupportedActionsHandler {}

	[ColumnSupportedActionsType(ElementProperties.EVENT_SOURCE)]
	public class EventSourceSupportedActionsHandler : StringSupportedActionsHandler {} 

	[ColumnSupportedActionsType(ElementProperties.EVENT_SEVERITY)]
	public class EventSeveritySupportedActionsHandler : DisplayEnumSupportedActionsHandler {}
     
	[ColumnSupportedActionsType(ElementProperties.EVENT_LASTDATE)]
	public class EventDateSupportedActionsHandler : DateSupportedActionsHandler {}
      
	[ColumnSupportedActionsType(ElementProperties.EVENT_COUNTER)]
	public class EventCounterSupportedActionsHandler : NumericSupportedActionsHandler {} 

	[ColumnSupportedActionsType(ElementProperties.EVENT_STARTDATE)]
	public class EventStartDateSupportedActionsHandler : DateSupportedActionsHandler {}

	[ColumnSupportedActionsType(ElementProperties.EVENT_SHORT_DESCRIPTION)]
	public class EventShortDescriptionSupportedActionsHandler : StringSupportedActionsHandler {}  
      
	[ColumnSupportedActionsType(ElementProperties.EVENT_SHORT_DESCRIPTION_CODE)]
	public class EventShortDescriptionCodeSupportedActionsHandler : NumericSupportedActionsHandler {}
      
	/// <summary>
	/// EVENT_CVD_ID uses the multiple numeric base like CVD_ID, whereas AUDITEVENT_CVD_ID and
	/// TRANSACTION_CVD_ID use the single numeric base.
	/// </summary>
	[ColumnSupportedActionsType(ElementProperties.EVENT_CVD_ID)]
	public class EventCvdIdSupporterActionsHandler : MultipleNumericSupportedActionsHandler {} 

	/// <summary>
	/// This is the only handler in the file that implements IFilterSupportedActionsHandler directly
	/// instead of inheriting a base, so it fixes its own operator list rather than sharing one with
	/// other columns.
	/// </summary>
	[ColumnSupportedActionsType(ElementProperties.EVENT_LONG_DESCRIPTION)]
	public class EventLongDescriptionSupportedActionsHandler : IFilterSupportedActionsHandler
	{
		/// <summary>
		/// Lists the operators allowed for EVENT_LONG_DESCRIPTION. By contrast,
		/// EVENT_SHORT_DESCRIPTION inherits the full string base.
		/// </summary>
		public ICollection<QueryFilterOperator> SupportedActions
		{
			// Builds a new one-element list on every read, so a caller that adds to or clears the
			// returned collection changes only its own copy. Contains is the sole operator listed
			// for this column.
			get { return new List<QueryFilterOperator> { QueryFilterOperator.Contains }; }
		}
	}      
	
	/// <summary>
	/// The long description code inherits the numeric operator set, while the matching text column
	/// above is limited to Contains.
	/// </summary>
	[ColumnSupportedActionsType(ElementProperties.EVENT_LONG_DESCRIPTION_CODE)]
	public class EventLongDescriptionCodeSupportedActionsHandler : NumericSupportedActionsHandler {} 

	[ColumnSupportedActionsType(ElementProperties.EVENT_CONTAINER_ID)]
	public class EventContainerIdSupportedActionsHandler : NumericSupportedActionsHandler {}
      
	[ColumnSupportedActionsType(ElementProperties.EVENT_ACK)]
	public class EventAckSupportedActionsHandler : BoolSupportedActionsHandler {}

	/// <summary>
	/// Audit event columns follow the same split as the rest: ids and codes are numeric, the time
	/// is date-based, and operation, details and username are string-based.
	/// </summary>
	[ColumnSupportedActionsType(ElementProperties.AUDITEVENT_ID)]
	public class AuditEventIdSupportedActionsHandler : NumericSupportedActionsHandler {}

	[ColumnSupportedActionsType(ElementProperties.AUDITEVENT_TIME)]
	public class AuditEventTimeSupportedActionsHandler : DateSupportedActionsHandler {} 

	[ColumnSupportedActionsType(ElementProperties.AUDITEVENT_OPERATION)]
	public class AuditEventOperationSupportedActionsHandler : StringSupportedActionsHandler {}

	[ColumnSupportedActionsType(ElementProperties.AUDITEVENT_OPERATION_CODE)]
	public class AuditEventOperationCodeSupportedActionsHandler : NumericSupportedActionsHandler { }
      
	[ColumnSupportedActionsType(ElementProperties.AUDITEVENT_DETAILS)]
	public class AuditEventDetailsSupportedActionsHandler : StringSupportedActionsHandler {}

	[ColumnSupportedActionsType(ElementProperties.AUDITEVENT_USERNAME)]
	public class AuditEventUsernameSupportedActionsHandler : StringSupportedActionsHandler {}
      
	[ColumnSupportedActionsType(ElementProperties.AUDITEVENT_CVD_ID)]
	public class AuditEventCvdIdSupportedActionsHandler : NumericSupportedActionsHandler { }

	[ColumnSupportedActionsType(ElementProperties.AUDITEVENT_DEVICE_ID)]
	public class AuditEventDeviceIdSupportedActionsHandler : NumericSupportedActionsHandler {}

	[ColumnSupportedActionsType(ElementProperties.TRANSACTION_ID)]
	public class TransactionIdSupportedActionsHandler : NumericSupportedActionsHandler { }

	[ColumnSupportedActionsType(ElementProperties.TRANSACTION_BASE_IMAGE_NAME)]
	public class TransactionBaseImageNameSupportedActionsHandler : StringSupportedActionsHandler { }    
   
	/// <summary>
	/// The transaction base image version uses the image-version base, matching
	/// CVD_PENDING_BASE_IMAGE_VERSION and CVD_ACTUAL_BASE_IMAGE_VERSION.
	/// </summary>
	[ColumnSupportedActionsType(ElementProperties.TRANSACTION_BASE_IMAGE_VERSION)]
	public class TransactionBaseImageVersionSupportedActionsHandler : ImageVersionSupportedActionsHandler { }      

	[ColumnSupportedActionsType(ElementProperties.SUBTRANSACTION_START)]
	public class SubTransactionStartTimeSupportedActionsHandler : DateSupportedActionsHandler { }      
      
	[ColumnSupportedActionsType(ElementProperties.SUBTRANSACTION_TYPE)]
	public class SubTransactionTypeSupportedActionsHandler : DisplayEnumSupportedActionsHandler { }       
      
	[ColumnSupportedActionsType(ElementProperties.SUBTRANSACTION_END)]
	public class SubTransactionEndTimeSupportedActionsHandler : DateSupportedActionsHandler { }         
      
	[ColumnSupportedActionsType(ElementProperties.SUBTRANSACTION_STATUS)]
	public class SubTransactionStatusSupportedActionsHandler : DisplayEnumSupportedActionsHandler { } 

	[ColumnSupportedActionsType(ElementProperties.TRANSACTION_START)]
	public class TransactionStartTimeSupportedActionsHandler : DateSupportedActionsHandler { }       
      
	[ColumnSupportedActionsType(ElementProperties.TRANSACTION_END)]
	public class TransactionEndTimeSupportedActionsHandler : DateSupportedActionsHandler { }     

	[ColumnSupportedActionsType(ElementProperties.TRANSACTION_MINOR_VERSION)]
	public class TransactionMinorVersionSupportedActionsHandler : NumericSupportedActionsHandler { } 
      
	[ColumnSupportedActionsType(ElementProperties.TRANSACTION_MAJOR_VERSION)]
	public class TransactionMajorVersionSupportedActionsHandler : NumericSupportedActionsHandler { }          
      
	/// <summary>
	/// TRANSACTION_DURATION is the only column in the file on TimeSpanSupportedActionsHandler, so a
	/// change to that base affects this column alone among those declared here.
	/// </summary>
	[ColumnSupportedActionsType(ElementProperties.TRANSACTION_DURATION)]
	public class TransactionDurationSupportedActionsHandler : TimeSpanSupportedActionsHandler { }      
      
	[ColumnSupportedActionsType(ElementProperties.TRANSACTION_CVD_NAME)]
	public class TransactionCvdNameSupportedActionsHandler : StringSupportedActionsHandler { }      

	[ColumnSupportedActionsType(ElementProperties.TRANSACTION_TYPE)]
	public class TransactionTypeSupportedActionsHandler : DisplayEnumSupportedActionsHandler { }       
      
	[ColumnSupportedActionsType(ElementProperties.TRANSACTION_STATUS)]
	public class TransactionStatusSupportedActionsHandler : DisplayEnumSupportedActionsHandler { }         
      
	[ColumnSupportedActionsType(ElementProperties.TRANSACTION_CVD_ID)]
	public class TransactionCvdIdSupportedActionsHandler : NumericSupportedActionsHandler { } 

	[ColumnSupportedActionsType(ElementProperties.TRANSACTION_TOTAL_FILE_COUNT)]
	public class TransactionTotalFileCountSupportedActionsHandler : NumericSupportedActionsHandler { }
      
	/// <summary>
	/// Unlike the other numeric handlers, this class has a body that adds a FieldCode property. Its
	/// operators still come from NumericSupportedActionsHandler.
	/// </summary>
	[ColumnSupportedActionsType(ElementProperties.TRANSACTION_POST_DEDUP_FILE_COUNT)]
    public class TransactionPostDedupFileCountSupportedActionsHandler : NumericSupportedActionsHandler
	{
		protected ElementProperties FieldCode
		{
			// Returns the same key that the class attribute names, so both values must be changed
			// together if the class is moved to another column.
			get { return ElementProperties.TRANSACTION_POST_DEDUP_FILE_COUNT; }
		}
	} 

	/// <summary>
	/// TRANSACTION_POST_DEDUP_DATA_SIZE takes the numeric base with an empty body, like
	/// TRANSACTION_TOTAL_FILE_COUNT.
	/// </summary>
	[ColumnSupportedActionsType(ElementProperties.TRANSACTION_POST_DEDUP_DATA_SIZE)]
	public class TransactionPostDedupDataSizeSupportedActionsHandler : NumericSupportedActionsHandler { }
}
