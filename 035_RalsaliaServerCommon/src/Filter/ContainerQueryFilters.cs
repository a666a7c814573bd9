/*
 * Maps container element property codes to NHibernate criteria filters over the container entity.
 * Each class carries a QueryFilterType attribute with its ElementProperties code and passes a
 * property path and that code to a typed base filter: numeric, string, bool, date-time, size or
 * three-field. Each constructor then builds a page getter around the filter itself. Most use
 * ContainerPageGetter. The connection-state and proxy filters use ContainerThreeFieldsPageGetter,
 * and the client-status filter uses ThreeFieldsPageGetter. Only the connection-state and proxy
 * filters build their own criterion in ApplyFilterInternal: they turn an enum value into
 * conditions on two columns and negate the result for the not-equal operator.
 */
using Ralsalia.Common.Filter;
using Ralsalia.Common;
using NHibernate.Dialect;
using NHibernate;
using NHibernate.Mapping;
using NHibernate.Criterion;
using Ralsalia.Server.Common.Database;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Numeric filter on pvdId, registered under the CONTAINER_CVD code although the property and
    /// the code are named differently.
    /// </summary>
    [QueryFilterType(ElementProperties.CONTAINER_CVD)]
    public class ContainerPvdIdQueryFilter : NumericQueryFilter
    {
        public ContainerPvdIdQueryFilter()
            : base("pvdId", ElementProperties.CONTAINER_CVD)
        {
            // The constructor body runs after the base constructor, so the page getter receives a
            // filter whose property path and field code are already set.
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    /// <summary>
    /// The dotted path pvd.reference reads the reference flag through the pvd property rather than
    /// from a column named on the container itself.
    /// </summary>
    [QueryFilterType(ElementProperties.CONTAINER_CVD_IS_REFERENCE)]
    public class ContainerPvdIsReferenceQueryFilter : BoolQueryFilter
    {
        public ContainerPvdIsReferenceQueryFilter()
            : base("pvd.reference", ElementProperties.CONTAINER_CVD_IS_REFERENCE)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    /// <summary>
    /// Connection state is spread over two columns: state is the major field and attributes is the
    /// minor one. The id column is the first field, and no fourth field is given (null).
    /// </summary>
    [QueryFilterType(ElementProperties.CONTAINER_CONNECTION_STATE)]
    public class ContainerConnectionStateQueryFilter : ThreeFieldsQueryFilter
    {
        public ContainerConnectionStateQueryFilter()
            : base("id", "state", "attributes", null, ElementProperties.CONTAINER_CONNECTION_STATE)
        {
            // Builds the three-field page getter, unlike the single-property container filters,
            // which use ContainerPageGetter.
            this.PageGetter = new ContainerThreeFieldsPageGetter(this);
        }

        /// <summary>
        /// Lets a subclass choose other field names while keeping the CONTAINER_CONNECTION_STATE
        /// code and the three-field page getter.
        /// </summary>
        protected ContainerConnectionStateQueryFilter(string idField, string majorField, string minorField,
            string miniFieldName) : base(idField, majorField, minorField, miniFieldName, ElementProperties.CONTAINER_CONNECTION_STATE)
        {
            this.PageGetter = new ContainerThreeFieldsPageGetter(this);
        }

        /// <summary>
        /// Builds a condition for one ContainerCompositeState value and then applies the operator.
        /// Eq returns the condition as built, Neq wraps it in Not, and any other operator yields
        /// null.
        /// </summary>
        public override ICriterion ApplyFilterInternal(ISession session, ICriteria criteria, QueryFilterOperator op, object value)
        {
            // Unboxing throws NullReferenceException when value is null, and InvalidCastException
            // when value is of an unrelated type such as a string.
            ContainerCompositeState typedValue = (ContainerCompositeState)value;
            //conditions template: (setter == X and additional condition)
            //for newly created, pending, disconnected set null (0)
            //newly created = (state==0 and attributes = 0)
            //pending		= (state==0 and attributes=1)
            //rejected		= !(state==0)
            //disconnected	= (!(setter==0)) and atrributes=0
            AbstractCriterion condition = Restrictions.Eq(majorFieldName, ContainerState.Connected);

            // Each case replaces the default condition set above. A value outside the two cases
            // (the suspended states) keeps that default on the major field. The states newly
            // created, pending and rejected have no ContainerCompositeState member, so no value
            // selects them.
            switch (typedValue)
            {
                case ContainerCompositeState.Disconnected:
                    // Disconnected and Connected share the test on the major field and differ only
                    // in attributes, 0 versus 1. Example: state 2 with attributes 1 matches
                    // Connected, and state 2 with attributes 0 matches Disconnected. The literal is
                    // cast to long so the parameter is typed Int64, not the Int32 a bare 0 would
                    // give.
                    condition = Restrictions.And(
                        Restrictions.Not(Restrictions.Eq(majorFieldName, 0))                                               
                        , Restrictions.Eq(minorFieldName,(long)0)
                        );
                    break;
                // Connected needs attributes equal to exactly 1. A row with state 2 and attributes
                // 5 therefore matches neither Connected nor Disconnected.
                case ContainerCompositeState.Connected:
                    condition = Restrictions.And(
                        Restrictions.Not(Restrictions.Eq(majorFieldName, 0))
                        , Restrictions.Eq(minorFieldName, (long)1)
                        );
                    break;
            }

            // Example: Neq with Connected becomes NOT(state <> 0 AND attributes = 1). That matches
            // rows with state 0 as well as rows whose attributes differ from 1.
            switch (op.EnumValue)
            {
                case QueryFilterOperator.Codes.Eq:
                    return condition;

                case QueryFilterOperator.Codes.Neq:
                    return Restrictions.Not(condition);

                // An unsupported operator produces a null criterion rather than an exception.
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// Any unit handling of the filter value belongs to SizekBRateToBytesQueryFilter. This class
    /// only supplies the netRate path.
    /// </summary>
    [QueryFilterType(ElementProperties.CONTAINER_NET_RATE)]
    public class ContainerNetRateQueryFilter : SizekBRateToBytesQueryFilter
    {
        public ContainerNetRateQueryFilter()
            : base("netRate", ElementProperties.CONTAINER_NET_RATE)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.CONTAINER_IP_ADDRESS_V4)]
    public class ContainerIpAddressV4QueryFilter : StringQueryFilter
    {
        public ContainerIpAddressV4QueryFilter()
            : base("ipAddressV4", ElementProperties.CONTAINER_IP_ADDRESS_V4)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.CONTAINER_GUID)]
    public class ContainerGuidQueryFilter : StringQueryFilter
    {
        public ContainerGuidQueryFilter()
            : base("guid", ElementProperties.CONTAINER_GUID)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.CONTAINER_BIOS)]
    public class ContainerBiosQueryFilter : StringQueryFilter
    {
        public ContainerBiosQueryFilter()
            : base("bios", ElementProperties.CONTAINER_BIOS)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.CONTAINER_AGN)]
    public class ContainerAgnQueryFilter : StringQueryFilter
    {
        public ContainerAgnQueryFilter()
            : base("agn", ElementProperties.CONTAINER_AGN)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.CONTAINER_EXTERNAL_STATE)]
    public class ContainerExInQueryFilter : BoolQueryFilter
    {
        public ContainerExInQueryFilter()
            : base("isExternal", ElementProperties.CONTAINER_EXTERNAL_STATE)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.CONTAINER_DOWNLOAD_TOTAL_FILE_COUNT)]
    public class ContainerDownloadTotalFileCountQueryFilter : NumericQueryFilter
    {
        public ContainerDownloadTotalFileCountQueryFilter()
            : base("downloadTotalCount", ElementProperties.CONTAINER_DOWNLOAD_TOTAL_FILE_COUNT)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.CONTAINER_DOWNLOAD_TOTAL_FILE_DONE)]
    public class ContainerDownloadTotalFileDoneQueryFilter : NumericQueryFilter
    {
        public ContainerDownloadTotalFileDoneQueryFilter()
            : base("downloadTotalDone", ElementProperties.CONTAINER_DOWNLOAD_TOTAL_FILE_DONE)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }


    [QueryFilterType(ElementProperties.CONTAINER_UPLOAD_TOTAL_FILE_COUNT)]
    public class ContainerUploadTotalFileCountQueryFilter : NumericQueryFilter
    {
        public ContainerUploadTotalFileCountQueryFilter()
            : base("uploadTotalCount", ElementProperties.CONTAINER_UPLOAD_TOTAL_FILE_COUNT)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.CONTAINER_UPLOAD_TOTAL_FILE_DONE)]
    public class ContainerUploadTotalFileDoneQueryFilter : NumericQueryFilter
    {
        public ContainerUploadTotalFileDoneQueryFilter()
            : base("uploadTotalDone", ElementProperties.CONTAINER_UPLOAD_TOTAL_FILE_DONE)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    /// <summary>
    /// The four byte-count filters share SizeMBToBytesQueryFilter, so their values follow that
    /// base's handling. Only the property path differs between them.
    /// </summary>
    [QueryFilterType(ElementProperties.CONTAINER_DOWNLOAD_TOTAL_BYTE_COUNT)]
    public class ContainerDownloadTotalByteCountQueryFilter : SizeMBToBytesQueryFilter
    {
        public ContainerDownloadTotalByteCountQueryFilter()
            : base("downloadTotalByteCount", ElementProperties.CONTAINER_DOWNLOAD_TOTAL_BYTE_COUNT)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.CONTAINER_DOWNLOAD_TOTAL_BYTE_DONE)]
    public class ContainerDownloadTotalByteDoneQueryFilter : SizeMBToBytesQueryFilter
    {
        public ContainerDownloadTotalByteDoneQueryFilter()
            : base("downloadTotalByteDone", ElementProperties.CONTAINER_DOWNLOAD_TOTAL_BYTE_DONE)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.CONTAINER_UPLOAD_TOTAL_BYTE_COUNT)]
    public class ContainerUploadTotalByteCountQueryFilter : SizeMBToBytesQueryFilter
    {
        public ContainerUploadTotalByteCountQueryFilter()
            : base("uploadTotalByteCount", ElementProperties.CONTAINER_UPLOAD_TOTAL_BYTE_COUNT)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.CONTAINER_UPLOAD_TOTAL_BYTE_DONE)]
    public class ContainerUploadTotalByteDoneQueryFilter : SizeMBToBytesQueryFilter
    {
        public ContainerUploadTotalByteDoneQueryFilter()
            : base("uploadTotalByteDone", ElementProperties.CONTAINER_UPLOAD_TOTAL_BYTE_DONE)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.CONTAINER_OPERATION_PROGRESS)]
    public class ContainerOperationProgressQueryFilter : NumericQueryFilter
    {
        public ContainerOperationProgressQueryFilter()
            : base("operationProgress", ElementProperties.CONTAINER_OPERATION_PROGRESS)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    /// <summary>
    /// Takes its conditions from ContainerStatusQueryFilter over status.state and
    /// status.verifyingDownload, with id as the first field.
    /// </summary>
    [QueryFilterType(ElementProperties.CONTAINER_CLIENT_STATUS)]
    public class ContainerClientStatusQueryFilter : ContainerStatusQueryFilter
    {
        public ContainerClientStatusQueryFilter() : base("id", "status.state", "status.verifyingDownload", ElementProperties.CONTAINER_CLIENT_STATUS)
        {
            // Builds the generic ThreeFieldsPageGetter, not the ContainerThreeFieldsPageGetter
            // used by the connection-state and proxy filters.
            this.PageGetter = new ThreeFieldsPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.CONTAINER_CONNECT_TIME)]
    public class ContainerConnectTimeQueryFilter : DateTimeQueryFilter
    {
        public ContainerConnectTimeQueryFilter()
            : base("connectTime", ElementProperties.CONTAINER_CONNECT_TIME)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }
    /// <summary>
    /// The assigned-since, rejected-since and pending-since filters all compare the same
    /// operationTime property. They differ only in field code, so none of them restricts the
    /// container's state by itself.
    /// </summary>
    [QueryFilterType(ElementProperties.CONTAINER_ASSIGNED_SINCE_TIME)]
    public class ContainerAssignedSinceTimeQueryFilter : DateTimeQueryFilter
    {
        public ContainerAssignedSinceTimeQueryFilter()
            : base("operationTime", ElementProperties.CONTAINER_ASSIGNED_SINCE_TIME)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.CONTAINER_REJECTED_SINCE_TIME)]
    public class ContainerRejectedSinceTimeQueryFilter : DateTimeQueryFilter
    {
        public ContainerRejectedSinceTimeQueryFilter()
            : base("operationTime", ElementProperties.CONTAINER_REJECTED_SINCE_TIME)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.CONTAINER_PENDING_SINCE_TIME)]
    public class ContainerPendingSinceTimeQueryFilter : DateTimeQueryFilter
    {
        public ContainerPendingSinceTimeQueryFilter()
            : base("operationTime", ElementProperties.CONTAINER_PENDING_SINCE_TIME)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.CONTAINER_DOWNLOAD_TIME)]
    public class ContainerLastDownloadTimeQueryFilter : DateTimeQueryFilter
    {
        public ContainerLastDownloadTimeQueryFilter()
            : base("lastDownloadTime", ElementProperties.CONTAINER_DOWNLOAD_TIME)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.CONTAINER_MACHINE_NAME)]
    public class ContainerMachineNameQueryFilter : StringQueryFilter
    {
        public ContainerMachineNameQueryFilter()
            : base("machineName", ElementProperties.CONTAINER_MACHINE_NAME)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.CONTAINER_VENDOR)]
    public class ContainerVendorQueryFilter : StringQueryFilter
    {
        public ContainerVendorQueryFilter()
            : base("vendor", ElementProperties.CONTAINER_VENDOR)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }


    [QueryFilterType(ElementProperties.CONTAINER_IDENTIFYING_NUM)]
    public class ContainerIdentifyingNumQueryFilter : StringQueryFilter
    {
        public ContainerIdentifyingNumQueryFilter()
            : base("identifyingNumber", ElementProperties.CONTAINER_IDENTIFYING_NUM)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.CONTAINER_BIOS_MAN)]
    public class ContainerBiosManQueryFilter : StringQueryFilter
    {
        public ContainerBiosManQueryFilter()
            : base("biosManufacturer", ElementProperties.CONTAINER_BIOS_MAN)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.CONTAINER_BIOS_VER)]
    public class ContainerBiosVerQueryFilter : StringQueryFilter
    {
        public ContainerBiosVerQueryFilter()
            : base("biosVersion", ElementProperties.CONTAINER_BIOS_VER)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.CONTAINER_BIOS_CAP)]
    public class ContainerBiosCapQueryFilter : StringQueryFilter
    {
        public ContainerBiosCapQueryFilter()
            : base("biosCaption", ElementProperties.CONTAINER_BIOS_CAP)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.CONTAINER_BIOS_DESC)]
    public class ContainerBiosDescQueryFilter : StringQueryFilter
    {
        public ContainerBiosDescQueryFilter()
            : base("biosDescription", ElementProperties.CONTAINER_BIOS_DESC)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.CONTAINER_BIOS_NAME)]
    public class ContainerBiosNameQueryFilter : StringQueryFilter
    {
        public ContainerBiosNameQueryFilter()
            : base("biosName", ElementProperties.CONTAINER_BIOS_NAME)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    /// <summary>
    /// osVersion is compared as a number here, unlike the version and build filters further down,
    /// which use string operators.
    /// </summary>
    [QueryFilterType(ElementProperties.CONTAINER_OS_VERSION)]
    public class ContainerOsQueryFilter : NumericQueryFilter
    {
        public ContainerOsQueryFilter()
            : base("osVersion", ElementProperties.CONTAINER_OS_VERSION)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.CONTAINER_LAPTOP)]
    public class ContainerLaptopQueryFilter : BoolQueryFilter
    {
        public ContainerLaptopQueryFilter()
            : base("laptop", ElementProperties.CONTAINER_LAPTOP)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    /// <summary>
    /// Proxy mode comes from two boolean columns: proxy is the major field and proxyPause is the
    /// minor one, with id first and no fourth field.
    /// </summary>
    [QueryFilterType(ElementProperties.CONTAINER_PROXY)]
    public class ContainerProxyQueryFilter : ThreeFieldsQueryFilter
    {
        public ContainerProxyQueryFilter()
            : base("id", "proxy", "proxyPause", null, ElementProperties.CONTAINER_PROXY)
        {
            this.PageGetter = new ContainerThreeFieldsPageGetter(this);
        }

        /// <summary>
        /// Chooses a condition for the ProxyState value and then applies the operator as the
        /// connection-state filter does. Eq returns the condition as built, Neq negates it, and
        /// anything else returns null.
        /// </summary>
        public override ICriterion ApplyFilterInternal(ISession session, ICriteria criteria, QueryFilterOperator op, object value)
        {
            ProxyState typedValue = (ProxyState)value;
            // This is the fallback for a value that matches none of the three cases. The
            // conditions name proxy and proxyPause as literals, so they do not follow the field
            // names passed to the base constructor.
            AbstractCriterion condition = Restrictions.Eq("proxy", ProxyState.Enabled);

            switch (typedValue)
            {
                

                // Disabled tests proxy alone; proxyPause is not consulted, so a paused non-proxy
                // row still matches.
                case ProxyState.Disabled:
                    condition = Restrictions.Eq("proxy", false);
                    break;

                // Example: proxy true with proxyPause false is Enabled, and proxy true with
                // proxyPause true is Paused.
                case ProxyState.Enabled:
                    condition = Restrictions.And(
                        Restrictions.Eq("proxy", true), Restrictions.Eq("proxyPause", false));
                    break;

                // Paused requires both flags to be true. A row with proxy false and proxyPause
                // true counts as Disabled, not Paused.
                case ProxyState.Paused:
					condition = Restrictions.And(
						Restrictions.Eq("proxy", true), Restrictions.Eq("proxyPause", true));
					break;

            }

            // Example: Neq with Enabled gives NOT(proxy = true AND proxyPause = false), which
            // matches both disabled and paused rows.
            switch (op.EnumValue)
            {
                case QueryFilterOperator.Codes.Eq:
                    return condition;

                case QueryFilterOperator.Codes.Neq:
                    // NotEqual on Disabled therefore matches proxy = true whatever the pause flag
                    // holds.
                    return Restrictions.Not(condition);

                default:
                    return null;
            }
        }
    }

    [QueryFilterType(ElementProperties.CONTAINER_MAX_CONNECTIONS)]
    public class ContainerConnectionsQueryFilter : NumericQueryFilter
    {
        public ContainerConnectionsQueryFilter()
            : base("maxConnections", ElementProperties.CONTAINER_MAX_CONNECTIONS)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    /// <summary>
    /// The downloading-clients count is read from the actuallyConnected property.
    /// </summary>
    [QueryFilterType(ElementProperties.CONTAINER_BRANCH_REFLECTOR_DOWNLOADING_CLIENTS)]
    public class BranchReflectorDownloadingClientsQueryFilter : NumericQueryFilter
    {
        public BranchReflectorDownloadingClientsQueryFilter()
            : base("actuallyConnected", ElementProperties.CONTAINER_BRANCH_REFLECTOR_DOWNLOADING_CLIENTS)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.CONTAINER_BRANCH_REFLECTOR_WAITING_CLIENTS)]
    public class BranchReflectorWaitingClientsQueryFilter : NumericQueryFilter
    {
        public BranchReflectorWaitingClientsQueryFilter()
            : base("waitingClients", ElementProperties.CONTAINER_BRANCH_REFLECTOR_WAITING_CLIENTS)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.CONTAINER_BRANCH_REFLECTOR_CACHE_SIZE)]
    public class BranchReflectorCacheSizeQueryFilter : NumericQueryFilter
    {
        public BranchReflectorCacheSizeQueryFilter()
            : base("branchReflectorCacheSize", ElementProperties.CONTAINER_BRANCH_REFLECTOR_CACHE_SIZE)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.CONTAINER_BRANCH_REFLECTOR_CACHE_LETTER)]
    public class BranchReflectorCacheLetterQueryFilter : StringQueryFilter
    {
        public BranchReflectorCacheLetterQueryFilter()
            : base("branchReflectorCacheDrive", ElementProperties.CONTAINER_BRANCH_REFLECTOR_CACHE_LETTER)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    /// <summary>
    /// The path serverNode.server reaches the server value through the container's serverNode
    /// property.
    /// </summary>
    [QueryFilterType(ElementProperties.CONTAINER_SERVER)]
    public class ContainerServerQueryFilter : StringQueryFilter
    {
        public ContainerServerQueryFilter()
            : base("serverNode.server", ElementProperties.CONTAINER_SERVER)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.CONTAINER_MODEL)]
    public class ContainerModelQueryFilter : StringQueryFilter
    {
        public ContainerModelQueryFilter()
            : base("model", ElementProperties.CONTAINER_MODEL)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }
    

    [QueryFilterType(ElementProperties.CONTAINER_USERNAME)]
    public class ContainerUserNameQueryFilter : StringQueryFilter
    {
        public ContainerUserNameQueryFilter()
            : base("username", ElementProperties.CONTAINER_USERNAME)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.CONTAINER_VERSION)]
    public class ContainerVersionQueryFilter : StringQueryFilter
    {
        public ContainerVersionQueryFilter()
            : base("version", ElementProperties.CONTAINER_VERSION)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    /// <summary>
    /// The build filter compares productVersion, not a property named build.
    /// </summary>
    [QueryFilterType(ElementProperties.CONTAINER_BUILD)]
    public class ContainerBuildQueryFilter : StringQueryFilter
    {
        public ContainerBuildQueryFilter()
            : base("productVersion", ElementProperties.CONTAINER_BUILD)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    /// <summary>
    /// pendingState is filtered as a plain number, separately from the composite connection-state
    /// filter above.
    /// </summary>
    [QueryFilterType(ElementProperties.CONTAINER_PENDING_STATE)]
    public class ContainerPendingStateQueryFilter : NumericQueryFilter
    {
        public ContainerPendingStateQueryFilter()
            : base("pendingState", ElementProperties.CONTAINER_PENDING_STATE)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.CONTAINER_HAL)]
    public class ContainerHalQueryFilter : StringQueryFilter
    {
        public ContainerHalQueryFilter()
            : base("hal", ElementProperties.CONTAINER_HAL)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    /// <summary>
    /// The three AD filters share ContainerAdEntityQueryFilterBase. They differ only in the
    /// property name passed to it: name, organizationalUnit or domain.
    /// </summary>
    [QueryFilterType(ElementProperties.CONTAINER_AD_GROUP_NAME)]
    public class ContainerAdGroupQueryFilter : ContainerAdEntityQueryFilterBase
    {
        public ContainerAdGroupQueryFilter()
            : base("name", ElementProperties.CONTAINER_AD_GROUP_NAME)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }
    
    [QueryFilterType(ElementProperties.CONTAINER_AD_ORGANIZATIONAL_UNIT_NAME)]
    public class ContainerAdOrganizationalUnitQueryFilter : ContainerAdEntityQueryFilterBase
    {
        public ContainerAdOrganizationalUnitQueryFilter() : base("organizationalUnit", ElementProperties.CONTAINER_AD_ORGANIZATIONAL_UNIT_NAME)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.CONTAINER_AD_DOMAIN_NAME)]
    public class ContainerAdDomainQueryFilter : ContainerAdEntityQueryFilterBase
    {
        public ContainerAdDomainQueryFilter()
            : base("domain", ElementProperties.CONTAINER_AD_DOMAIN_NAME)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    
	[QueryFilterType(ElementProperties.CONTAINER_OS_LIC_TYPE)]
	public class ContainerOsLicTypeQueryFilter : StringQueryFilter
    {
        public ContainerOsLicTypeQueryFilter()
            : base("osLicenseType", ElementProperties.CONTAINER_OS_LIC_TYPE)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

	/// <summary>
	/// Both branch reflector filters reach into the container's branchReflector property, one for
	/// machineName and one for id.
	/// </summary>
	[QueryFilterType(ElementProperties.CONTAINER_BRANCH_REFLECTOR_NAME)]
	public class ContainerBrNameQueryFilter : StringQueryFilter
    {
        public ContainerBrNameQueryFilter()
            : base("branchReflector.machineName", ElementProperties.CONTAINER_BRANCH_REFLECTOR_NAME)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

	/// <summary>
	/// The id is compared through StringQueryFilter, so string operators apply to it rather than
	/// numeric ones.
	/// </summary>
	[QueryFilterType(ElementProperties.CONTAINER_BRANCH_REFLECTOR_ID)]
	public class ContainerBrIdQueryFilter : StringQueryFilter
    {
        public ContainerBrIdQueryFilter()
            : base("branchReflector.id", ElementProperties.CONTAINER_BRANCH_REFLECTOR_ID)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }
}
