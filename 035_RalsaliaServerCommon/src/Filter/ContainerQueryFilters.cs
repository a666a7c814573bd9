using Ralsalia.Common.Filter;
using Ralsalia.Common;
using NHibernate.Dialect;
using NHibernate;
using NHibernate.Mapping;
using NHibernate.Criterion;
using Ralsalia.Server.Common.Database.Mapping;
using Ralsalia.Server.Common.Database;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Database.DTO;

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// The attribute names the displayed property this filter answers for. The string passed to
    /// base is the stored field, and it must match the mapped property path exactly, since
    /// NHibernate criteria resolve property names by text when the query runs.
    /// </summary>
    [QueryFilterType(ElementProperties.ContainerPvdId)]
    public class ContainerPvdIdQueryFilter : NumericQueryFilter
    {
        public ContainerPvdIdQueryFilter()
            : base("pvdId", ElementProperties.ContainerPvdId)
        {
            // The page getter is built around this instance, so it is assigned after the base
            // constructor has stored the field name and property code.
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    /// <summary>
    /// pvd.reference is a dotted path through the container's pvd property, unlike the flat pvdId
    /// field above.
    /// </summary>
    [QueryFilterType(ElementProperties.ContainerPvdIsReference)]
    public class ContainerPvdIsReferenceQueryFilter : BoolQueryFilter
    {
        public ContainerPvdIsReferenceQueryFilter()
            : base("pvd.reference", ElementProperties.ContainerPvdIsReference)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    /// <summary>
    /// Maps one composite display state onto two stored fields, state as the major field and
    /// attributes as the minor one. The id field comes first, and null fills the fourth field name.
    /// </summary>
    [QueryFilterType(ElementProperties.ContainerConnectionState)]
    public class ContainerConnectionStateQueryFilter : ThreeFieldsQueryFilter
    {
        public ContainerConnectionStateQueryFilter()
            : base("id", "state", "attributes", null, ElementProperties.ContainerConnectionState)
        {
            this.PageGetter = new ContainerThreeFieldsPageGetter(this);
        }

        /// <summary>
        /// Lets a subclass point at other stored fields while keeping the ContainerConnectionState
        /// property code. It installs the same three-field page getter.
        /// </summary>
        protected ContainerConnectionStateQueryFilter(string idField, string majorField, string minorField,
            string miniFieldName) : base(idField, majorField, minorField, miniFieldName, ElementProperties.ContainerConnectionState)
        {
            this.PageGetter = new ContainerThreeFieldsPageGetter(this);
        }

        public override ICriterion ApplyFilterInternal(ISession session, ICriteria criteria, QueryFilterOperator op, object value)
        {
            // Unboxing cast. The value must be a boxed ContainerCompositeState; anything else
            // throws InvalidCastException before any condition is built.
            ContainerCompositeState typedValue = (ContainerCompositeState)value;
            //conditions template: (setter == X and additional condition)
            //for newly created, pending, disconnected set null (0)
            //newly created = (state==0 and attributes = 0)
            //pending		= (state==0 and attributes=1)
            //rejected		= !(state==0)
            //disconnected	= (!(setter==0)) and atrributes=0
            AbstractCriterion condition = Restrictions.Eq(majorFieldName, ContainerState.New);

            // Each case replaces the default condition set above. A value outside the five cases
            // keeps that default on the major field.
            switch (typedValue)
            {
                case ContainerCompositeState.New:
                    // The literal is cast to long so the parameter is typed Int64, not the Int32 a
                    // bare 0 would give. The same applies to the other minor-field comparisons.
                    condition = Restrictions.Eq(minorFieldName, (long)0);
                    break;
                    
                case ContainerCompositeState.Pending:
                    condition = Restrictions.Eq(minorFieldName, (long)1);
                    break;
                    
                case ContainerCompositeState.Rejected:
                    // Here the major field is compared with the int 0, while the default above
                    // compares it with ContainerState.New.
                    condition = Restrictions.Not(Restrictions.Eq(majorFieldName, 0));
                    break;
                    
                case ContainerCompositeState.Disconnected:
                    // Disconnected and Connected share the test on the major field and differ only
                    // in attributes, 0 versus 1. Example: state 2 with attributes 1 matches
                    // Connected, and state 2 with attributes 0 matches Disconnected.
                    condition = Restrictions.And(
                        Restrictions.Not(Restrictions.Eq(majorFieldName, 0))                                               
                        , Restrictions.Eq(minorFieldName,(long)0)
                        );
                    break;
                case ContainerCompositeState.Connected:
                    condition = Restrictions.And(
                        Restrictions.Not(Restrictions.Eq(majorFieldName, 0))
                        , Restrictions.Eq(minorFieldName, (long)1)
                        );
                    break;
            }

            // Only Equal and NotEqual produce a condition; any other operator returns null.
            switch (op.EnumValue)
            {
                case QueryFilterOperator.Codes.Equal:
                    return condition;

                case QueryFilterOperator.Codes.NotEqual:
                    // NotEqual negates the whole composite. For Connected it matches rows where
                    // the major field is 0 or where attributes is not 1.
                    return Restrictions.Not(condition);

                default:
                    return null;
            }
        }
    }

    [QueryFilterType(ElementProperties.ContainerNetRate)]
    public class ContainerNetRateQueryFilter : SizekBRateToBytesQueryFilter
    {
        public ContainerNetRateQueryFilter()
            : base("netRate", ElementProperties.ContainerNetRate)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.ContainerIPAddressV4)]
    public class ContainerIpAddressV4QueryFilter : StringQueryFilter
    {
        public ContainerIpAddressV4QueryFilter()
            : base("ipAddressV4", ElementProperties.ContainerIPAddressV4)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.ContainerGUID)]
    public class ContainerGuidQueryFilter : StringQueryFilter
    {
        public ContainerGuidQueryFilter()
            : base("guid", ElementProperties.ContainerGUID)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.ContainerBIOSSmBiosGuid)]
    public class ContainerBiosQueryFilter : StringQueryFilter
    {
        public ContainerBiosQueryFilter()
            : base("bios", ElementProperties.ContainerBIOSSmBiosGuid)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.ContainerAgn)]
    public class ContainerAgnQueryFilter : StringQueryFilter
    {
        public ContainerAgnQueryFilter()
            : base("agn", ElementProperties.ContainerAgn)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.ContainerExIn)]
    public class ContainerExInQueryFilter : BoolQueryFilter
    {
        public ContainerExInQueryFilter()
            : base("isExternal", ElementProperties.ContainerExIn)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.ContainerDownloadTotalFileCount)]
    public class ContainerDownloadTotalFileCountQueryFilter : NumericQueryFilter
    {
        public ContainerDownloadTotalFileCountQueryFilter()
            : base("downloadTotalCount", ElementProperties.ContainerDownloadTotalFileCount)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.ContainerDownloadTotalFileDone)]
    public class ContainerDownloadTotalFileDoneQueryFilter : NumericQueryFilter
    {
        public ContainerDownloadTotalFileDoneQueryFilter()
            : base("downloadTotalDone", ElementProperties.ContainerDownloadTotalFileDone)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }


    [QueryFilterType(ElementProperties.ContainerUploadTotalFileCount)]
    public class ContainerUploadTotalFileCountQueryFilter : NumericQueryFilter
    {
        public ContainerUploadTotalFileCountQueryFilter()
            : base("uploadTotalCount", ElementProperties.ContainerUploadTotalFileCount)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.ContainerUploadTotalFileDone)]
    public class ContainerUploadTotalFileDoneQueryFilter : NumericQueryFilter
    {
        public ContainerUploadTotalFileDoneQueryFilter()
            : base("uploadTotalDone", ElementProperties.ContainerUploadTotalFileDone)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.ContainerDownloadTotalByteCount)]
    public class ContainerDownloadTotalByteCountQueryFilter : SizeMBToBytesQueryFilter
    {
        public ContainerDownloadTotalByteCountQueryFilter()
            : base("downloadTotalByteCount", ElementProperties.ContainerDownloadTotalByteCount)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.ContainerDownloadTotalByteDone)]
    public class ContainerDownloadTotalByteDoneQueryFilter : SizeMBToBytesQueryFilter
    {
        public ContainerDownloadTotalByteDoneQueryFilter()
            : base("downloadTotalByteDone", ElementProperties.ContainerDownloadTotalByteDone)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.ContainerUploadTotalByteCount)]
    public class ContainerUploadTotalByteCountQueryFilter : SizeMBToBytesQueryFilter
    {
        public ContainerUploadTotalByteCountQueryFilter()
            : base("uploadTotalByteCount", ElementProperties.ContainerUploadTotalByteCount)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.ContainerUploadTotalByteDone)]
    public class ContainerUploadTotalByteDoneQueryFilter : SizeMBToBytesQueryFilter
    {
        public ContainerUploadTotalByteDoneQueryFilter()
            : base("uploadTotalByteDone", ElementProperties.ContainerUploadTotalByteDone)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.ContainerOperationProgress)]
    public class ContainerOperationProgressQueryFilter : NumericQueryFilter
    {
        public ContainerOperationProgressQueryFilter()
            : base("operationProgress", ElementProperties.ContainerOperationProgress)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    /// <summary>
    /// Client status is read from the nested status property through status.state and
    /// status.verifyingDownload. This filter uses ThreeFieldsPageGetter rather than the container
    /// three-field getter.
    /// </summary>
    [QueryFilterType(ElementProperties.ContainerClientStatus)]
    public class ContainerClientStatusQueryFilter : ContainerStatusQueryFilter
    {
        public ContainerClientStatusQueryFilter() : base("id", "status.state", "status.verifyingDownload", ElementProperties.ContainerClientStatus)
        {
            this.PageGetter = new ThreeFieldsPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.ContainerConnectTime)]
    public class ContainerConnectTimeQueryFilter : DateTimeQueryFilter
    {
        public ContainerConnectTimeQueryFilter()
            : base("connectTime", ElementProperties.ContainerConnectTime)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }
    /// <summary>
    /// The Assigned, Rejected and Pending since-time filters all read the same operationTime field
    /// and differ only in the property code they carry.
    /// </summary>
    [QueryFilterType(ElementProperties.ContainerAssignedSinceTime)]
    public class ContainerAssignedSinceTimeQueryFilter : DateTimeQueryFilter
    {
        public ContainerAssignedSinceTimeQueryFilter()
            : base("operationTime", ElementProperties.ContainerAssignedSinceTime)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.ContainerRejectedSinceTime)]
    public class ContainerRejectedSinceTimeQueryFilter : DateTimeQueryFilter
    {
        public ContainerRejectedSinceTimeQueryFilter()
            : base("operationTime", ElementProperties.ContainerRejectedSinceTime)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.ContainerPendingSinceTime)]
    public class ContainerPendingSinceTimeQueryFilter : DateTimeQueryFilter
    {
        public ContainerPendingSinceTimeQueryFilter()
            : base("operationTime", ElementProperties.ContainerPendingSinceTime)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.ContainerLastDownloadTime)]
    public class ContainerLastDownloadTimeQueryFilter : DateTimeQueryFilter
    {
        public ContainerLastDownloadTimeQueryFilter()
            : base("lastDownloadTime", ElementProperties.ContainerLastDownloadTime)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.ContainerMachineName)]
    public class ContainerMachineNameQueryFilter : StringQueryFilter
    {
        public ContainerMachineNameQueryFilter()
            : base("machineName", ElementProperties.ContainerMachineName)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.ContainerVendor)]
    public class ContainerVendorQueryFilter : StringQueryFilter
    {
        public ContainerVendorQueryFilter()
            : base("vendor", ElementProperties.ContainerVendor)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }


    [QueryFilterType(ElementProperties.ContainerIdentifyingNumber)]
    public class ContainerIdentifyingNumQueryFilter : StringQueryFilter
    {
        public ContainerIdentifyingNumQueryFilter()
            : base("identifyingNumber", ElementProperties.ContainerIdentifyingNumber)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.ContainerBiosManufacturer)]
    public class ContainerBiosManQueryFilter : StringQueryFilter
    {
        public ContainerBiosManQueryFilter()
            : base("biosManufacturer", ElementProperties.ContainerBiosManufacturer)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.ContainerBiosVersion)]
    public class ContainerBiosVerQueryFilter : StringQueryFilter
    {
        public ContainerBiosVerQueryFilter()
            : base("biosVersion", ElementProperties.ContainerBiosVersion)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.ContainerBiosCaption)]
    public class ContainerBiosCapQueryFilter : StringQueryFilter
    {
        public ContainerBiosCapQueryFilter()
            : base("biosCaption", ElementProperties.ContainerBiosCaption)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.ContainerBiosDescription)]
    public class ContainerBiosDescQueryFilter : StringQueryFilter
    {
        public ContainerBiosDescQueryFilter()
            : base("biosDescription", ElementProperties.ContainerBiosDescription)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.ContainerBiosName)]
    public class ContainerBiosNameQueryFilter : StringQueryFilter
    {
        public ContainerBiosNameQueryFilter()
            : base("biosName", ElementProperties.ContainerBiosName)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.ContainerOSVersion)]
    public class ContainerOsQueryFilter : NumericQueryFilter
    {
        public ContainerOsQueryFilter()
            : base("osVersion", ElementProperties.ContainerOSVersion)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.ContainerLaptop)]
    public class ContainerLaptopQueryFilter : BoolQueryFilter
    {
        public ContainerLaptopQueryFilter()
            : base("laptop", ElementProperties.ContainerLaptop)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    /// <summary>
    /// Maps the proxy display state onto two stored booleans, proxy and proxyPause, with no fourth
    /// field.
    /// </summary>
    [QueryFilterType(ElementProperties.ContainerIsProxy)]
    public class ContainerProxyQueryFilter : ThreeFieldsQueryFilter
    {
        public ContainerProxyQueryFilter()
            : base("id", "proxy", "proxyPause", null, ElementProperties.ContainerIsProxy)
        {
            this.PageGetter = new ContainerThreeFieldsPageGetter(this);
        }

        public override ICriterion ApplyFilterInternal(ISession session, ICriteria criteria, QueryFilterOperator op, object value)
        {
            // Unboxing cast. The value must be a boxed ProxyState or InvalidCastException is
            // thrown.
            ProxyState typedValue = (ProxyState)value;
            AbstractCriterion condition = Restrictions.Eq("proxy", ProxyState.JoinProcess);

            // Values other than the three cases keep the default set just above.
            switch (typedValue)
            {
                

                // NotProxy tests proxy alone; proxyPause is not consulted, so a paused non-proxy
                // row still matches.
                case ProxyState.NotProxy:
                    condition = Restrictions.Eq("proxy", false);
                    break;

                // Example: proxy true with proxyPause false is JoinProcess, and proxy true with
                // proxyPause true is JoinPause.
                case ProxyState.JoinProcess:
                    condition = Restrictions.And(
                        Restrictions.Eq("proxy", true), Restrictions.Eq("proxyPause", false));
                    break;

                case ProxyState.JoinPause:
					condition = Restrictions.And(
						Restrictions.Eq("proxy", true), Restrictions.Eq("proxyPause", true));
					break;

            }

            // As with the connection state, only Equal and NotEqual yield a condition; other
            // operators return null.
            switch (op.EnumValue)
            {
                case QueryFilterOperator.Codes.Equal:
                    return condition;

                case QueryFilterOperator.Codes.NotEqual:
                    // NotEqual on NotProxy therefore matches proxy = true whatever the pause flag
                    // holds.
                    return Restrictions.Not(condition);

                default:
                    return null;
            }
        }
    }

    [QueryFilterType(ElementProperties.ContainerConnections)]
    public class ContainerConnectionsQueryFilter : NumericQueryFilter
    {
        public ContainerConnectionsQueryFilter()
            : base("maxConnections", ElementProperties.ContainerConnections)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    /// <summary>
    /// The branch reflector counters are plain fields read through the same container page getter
    /// as the other container filters.
    /// </summary>
    [QueryFilterType(ElementProperties.BranchReflectorDownloadingClients)]
    public class BranchReflectorDownloadingClientsQueryFilter : NumericQueryFilter
    {
        public BranchReflectorDownloadingClientsQueryFilter()
            : base("actuallyConnected", ElementProperties.BranchReflectorDownloadingClients)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.BranchReflectorWaitingClients)]
    public class BranchReflectorWaitingClientsQueryFilter : NumericQueryFilter
    {
        public BranchReflectorWaitingClientsQueryFilter()
            : base("waitingClients", ElementProperties.BranchReflectorWaitingClients)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.BranchReflectorCacheSize)]
    public class BranchReflectorCacheSizeQueryFilter : NumericQueryFilter
    {
        public BranchReflectorCacheSizeQueryFilter()
            : base("branchReflectorCacheSize", ElementProperties.BranchReflectorCacheSize)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.BranchReflectorCacheLetter)]
    public class BranchReflectorCacheLetterQueryFilter : StringQueryFilter
    {
        public BranchReflectorCacheLetterQueryFilter()
            : base("branchReflectorCacheDrive", ElementProperties.BranchReflectorCacheLetter)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    /// <summary>
    /// serverNode.server, like the branchReflector paths further down, reaches a related object
    /// through a dotted property path.
    /// </summary>
    [QueryFilterType(ElementProperties.ContainerServer)]
    public class ContainerServerQueryFilter : StringQueryFilter
    {
        public ContainerServerQueryFilter()
            : base("serverNode.server", ElementProperties.ContainerServer)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.ContainerModel)]
    public class ContainerModelQueryFilter : StringQueryFilter
    {
        public ContainerModelQueryFilter()
            : base("model", ElementProperties.ContainerModel)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }
    

    [QueryFilterType(ElementProperties.ContainerUsername)]
    public class ContainerUserNameQueryFilter : StringQueryFilter
    {
        public ContainerUserNameQueryFilter()
            : base("username", ElementProperties.ContainerUsername)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.ContainerVersion)]
    public class ContainerVersionQueryFilter : StringQueryFilter
    {
        public ContainerVersionQueryFilter()
            : base("version", ElementProperties.ContainerVersion)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.ContainerBuild)]
    public class ContainerBuildQueryFilter : StringQueryFilter
    {
        public ContainerBuildQueryFilter()
            : base("productVersion", ElementProperties.ContainerBuild)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.ContainerPendingState)]
    public class ContainerPendingStateQueryFilter : NumericQueryFilter
    {
        public ContainerPendingStateQueryFilter()
            : base("pendingState", ElementProperties.ContainerPendingState)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.ContainerHAL)]
    public class ContainerHalQueryFilter : StringQueryFilter
    {
        public ContainerHalQueryFilter()
            : base("hal", ElementProperties.ContainerHAL)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    /// <summary>
    /// The AD group, OU and domain filters pass a bare field name to
    /// ContainerAdEntityQueryFilterBase, which decides how that field is reached from the
    /// container.
    /// </summary>
    [QueryFilterType(ElementProperties.ContainerAdGroup)]
    public class ContainerAdGroupQueryFilter : ContainerAdEntityQueryFilterBase
    {
        public ContainerAdGroupQueryFilter()
            : base("name", ElementProperties.ContainerAdGroup)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }
    
    [QueryFilterType(ElementProperties.ContainerAdOu)]
    public class ContainerAdOrganizationalUnitQueryFilter : ContainerAdEntityQueryFilterBase
    {
        public ContainerAdOrganizationalUnitQueryFilter() : base("organizationalUnit", ElementProperties.ContainerAdOu)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.ContainerAdDomain)]
    public class ContainerAdDomainQueryFilter : ContainerAdEntityQueryFilterBase
    {
        public ContainerAdDomainQueryFilter()
            : base("domain", ElementProperties.ContainerAdDomain)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

    
	[QueryFilterType(ElementProperties.ContainerOSLicenseType)]
	public class ContainerOsLicTypeQueryFilter : StringQueryFilter
    {
        public ContainerOsLicTypeQueryFilter()
            : base("osLicenseType", ElementProperties.ContainerOSLicenseType)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

	[QueryFilterType(ElementProperties.ContainerBRName)]
	public class ContainerBrNameQueryFilter : StringQueryFilter
    {
        public ContainerBrNameQueryFilter()
            : base("branchReflector.machineName", ElementProperties.ContainerBRName)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }

	[QueryFilterType(ElementProperties.ContainerBRId)]
	public class ContainerBrIdQueryFilter : StringQueryFilter
    {
        public ContainerBrIdQueryFilter()
            : base("branchReflector.id", ElementProperties.ContainerBRId)
        {
            this.PageGetter = new ContainerPageGetter(this);
        }
    }
}
