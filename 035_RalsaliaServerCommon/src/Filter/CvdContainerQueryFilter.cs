/*
 * Maps CVD and container columns to query filters. Most classes only pass a property path and
 * their attribute's ElementProperties code to a typed base, then attach a PvdPageGetter. Paths
 * prefixed "container.", "policy.", "user." or "volume." reach a related object, while "vendor",
 * "osVersion" and "laptop" are unprefixed. A few classes use other page getters: the proxy filter
 * uses ContainerThreeFieldsPageGetter, client status uses ThreeFieldsPageGetter, connection state
 * uses PvdThreeFieldsPageGetter and policy id uses PolicyPageGetter. The proxy filter is the one
 * class here that builds its own criterion, turning one ProxyState value into a test on two
 * boolean columns.
 */
using NHibernate;
using NHibernate.Criterion;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.PageGetter;

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// cvd container connect time failter
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_CONTAINER_CONNECT_TIME)]
    public class CvdContainerConnectTimeQueryFilter : DateTimeQueryFilter
    {
        #region c-tor
        /// <summary>
        /// Connect time is read through the "container." path as a date-time.
        /// </summary>
        public CvdContainerConnectTimeQueryFilter()
            : base("container.connectTime", ElementProperties.CVD_CONTAINER_CONNECT_TIME)
        {
            PageGetter = new PvdPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// cvd volume failter
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_VOLUME)]
    public class CvdVolumeQueryFilter : StringQueryFilter
    {
        #region c-tor
        /// <summary>
        /// The volume column matches the name of the related volume, not an id.
        /// </summary>
        public CvdVolumeQueryFilter()
            : base("volume.name", ElementProperties.CVD_VOLUME)
        {
            PageGetter = new PvdPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// cvd container vendor failter
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_VENDOR)]
    public class CvdContainerVendorQueryFilter : StringQueryFilter
    {
        #region c-tor
        public CvdContainerVendorQueryFilter()
            : base("vendor", ElementProperties.CVD_VENDOR)
        {
            PageGetter = new PvdPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// container os code failter
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_OS_VERSION)]
    public class CvdContainerOsQueryFilter : NumericQueryFilter
    {
        #region c-tor
        /// <summary>
        /// OS version is filtered numerically here, whereas the assignment OS filter treats
        /// "container.osVersion" as a string.
        /// </summary>
        public CvdContainerOsQueryFilter()
            : base("osVersion", ElementProperties.CVD_OS_VERSION)
        {
            PageGetter = new PvdPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// container is laptop filter
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_CONTAINER_LAPTOP)]
    public class CvdContainerLaptopQueryFilter : NumericQueryFilter
    {
        #region c-tor
        /// <summary>
        /// The laptop flag is handled by the numeric base rather than BoolQueryFilter.
        /// </summary>
        public CvdContainerLaptopQueryFilter()
            : base("laptop", ElementProperties.CVD_CONTAINER_LAPTOP)
        {
            PageGetter = new PvdPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// container proxy state failter
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_CONTAINER_PROXY)]
    public class CvdContainerProxyQueryFilter : ThreeFieldsQueryFilter
    {
        #region c-tor
        /// <summary>
        /// Passes "id", the two proxy flag paths and null as the third field. The criterion comes
        /// from the override below, not from the three-field base.
        /// </summary>
        public CvdContainerProxyQueryFilter()
            : base("id", "container.proxy", "container.proxyPause", null, ElementProperties.CVD_CONTAINER_PROXY)
        {
            PageGetter = new ContainerThreeFieldsPageGetter(this);
        }
        #endregion

        /// <summary>
        /// Unboxes the value as a ProxyState, picks one criterion for that state, then applies the
        /// operator to it. Example: Paused with Eq yields proxy = true AND proxyPause = true.
        /// </summary>
        public override ICriterion ApplyFilterInternal(ISession session, ICriteria criteria, QueryFilterOperator op, object value)
        {
            var containerProxyState = (ProxyState)value;

            AbstractCriterion expression = Restrictions.Eq("container.proxy", ProxyState.Enabled);

            switch (containerProxyState)
            {
                // Disabled ignores the pause flag, so a row with proxy false and proxyPause true
                // still counts as Disabled.
                case ProxyState.Disabled:
                    expression = Restrictions.Eq("container.proxy", false);
                    break;
                case ProxyState.Enabled:
                    // Enabled requires the pause flag to be false, which keeps paused proxies out
                    // of the Enabled result.
                    expression = Restrictions.And(
                                Restrictions.Eq("container.proxy", true),
                                Restrictions.Eq("container.proxyPause", false));
                    break;
                case ProxyState.Paused:
                    expression = Restrictions.And(
                        Restrictions.Eq("container.proxy", true),
                        Restrictions.Eq("container.proxyPause", true));
                    break;
            }

            switch (op.EnumValue)
            {
                case QueryFilterOperator.Codes.Eq:
                    return expression;

                case QueryFilterOperator.Codes.Neq:
                    // The negation covers the other two states. For example, NotEqual Enabled
                    // matches rows with proxy false and rows with both flags true.
                    return Restrictions.Not(expression);

                // Any operator code other than Eq or Neq returns null, so this filter produces no
                // restriction for it.
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// container model name  failter
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_CONTAINER_MODEL_NAME)]
    public class CvdContainerModelQueryFilter : StringQueryFilter
    {
        #region c-tor
        /// <summary>
        /// Model, client version and product version below are string columns read through the
        /// container path.
        /// </summary>
        public CvdContainerModelQueryFilter() :
            base("container.model", ElementProperties.CVD_CONTAINER_MODEL_NAME)
        {
            PageGetter = new PvdPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// client version name/code failter
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_CONTAINER_VERSION)]
    public class CvdContainerVersionQueryFilter : StringQueryFilter
    {
        #region c-tor
        public CvdContainerVersionQueryFilter()
            : base("container.version", ElementProperties.CVD_CONTAINER_VERSION)
        {
            PageGetter = new PvdPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// client pending state failter
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_CONTAINER_PENDING_STATE)]
    public class CvdContainerPendingStateQueryFilter : NumericQueryFilter
    {
        #region c-tor
        /// <summary>
        /// Pending state is compared as a number on the container.
        /// </summary>
        public CvdContainerPendingStateQueryFilter()
            : base("container.pendingState", ElementProperties.CVD_CONTAINER_PENDING_STATE)
        {
            PageGetter = new PvdPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// cvd serial number failter
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_CONTAINER_ID)]
    public class CvdContainerIdQueryFilter : StringQueryFilter
    {
        #region c-tor
        /// <summary>
        /// The serial-number column maps to the container id, matched as a string.
        /// </summary>
        public CvdContainerIdQueryFilter()
                    : base("container.id", ElementProperties.CVD_CONTAINER_ID)
        {
            PageGetter = new PvdPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// cvd policy management only filter
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_IMAGE_MANAGEMENT_ONLY)]
    public class CvdImageManagementOnlyQueryFilter : StringQueryFilter
    {
        #region c-tor
        /// <summary>
        /// The image-management-only column maps to the policy's "noUploads" property through the
        /// string base.
        /// </summary>
        public CvdImageManagementOnlyQueryFilter()
                    : base("policy.noUploads", ElementProperties.CVD_IMAGE_MANAGEMENT_ONLY)
        {
            PageGetter = new PvdPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// cvd container Filter
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_CONTAINER)]
    public class CvdContainerQueryFilter : QueryColumnFilterBase
    {
        #region c-tor
        /// <summary>
        /// Shares the "container.id" path with the serial-number filter but derives from
        /// QueryColumnFilterBase rather than a typed base, and carries the CVD_CONTAINER code.
        /// </summary>
        public CvdContainerQueryFilter() :
            base("container.id", ElementProperties.CVD_CONTAINER)
        {
            PageGetter = new PvdPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// client product version name/code failter
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_CONTAINER_PRODUCT_VERSION)]
    public class CvdContainerProductVersionQueryFilter : StringQueryFilter
    {
        #region c-tor
        public CvdContainerProductVersionQueryFilter() :
            base("container.productVersion", ElementProperties.CVD_CONTAINER_PRODUCT_VERSION)
        {
            PageGetter = new PvdPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// Passes "id" and the container's status-state and verifyingDownload paths to
    /// ContainerStatusQueryFilter. It uses the generic ThreeFieldsPageGetter instead of a
    /// PVD-specific one.
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_CONTAINER_CLIENT_STATUS)]
    public class CvdContainerClientStatusQueryFilter : ContainerStatusQueryFilter
    {
        #region c-tor
        public CvdContainerClientStatusQueryFilter() : base("id", "container.status.state", "container.status.verifyingDownload", ElementProperties.CVD_CONTAINER_CLIENT_STATUS)
        {
            PageGetter = new ThreeFieldsPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// container net state failter
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_CONTAINER_CONNECTION_STATE)]
    public class CvdContainerConnectionStateQueryFilter : ContainerConnectionStateQueryFilter
    {
        #region c-tor
        /// <summary>
        /// The base call carries no field code, so FieldCode is assigned in the body. The paths are
        /// "id", the container state and the container attributes, with null as the last field.
        /// </summary>
        public CvdContainerConnectionStateQueryFilter()
            : base("id", "container.state", "container.attributes", null)
        {
            FieldCode = ElementProperties.CVD_CONTAINER_CONNECTION_STATE;
            PageGetter = new PvdThreeFieldsPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// client progress failter
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_CONTAINER_OPERATION_PROGRESS)]
    public class CvdContainerOperationProgressQueryFilter : NumericQueryFilter
        
    {
        #region c-tor
        /// <summary>
        /// Operation progress is a numeric column on the container.
        /// </summary>
        public CvdContainerOperationProgressQueryFilter()
            : base("container.operationProgress", ElementProperties.CVD_CONTAINER_OPERATION_PROGRESS)
        {
            PageGetter = new PvdPageGetter(this);
        }
        
        #endregion
    }
    
    /// <summary>
    /// cvd net rate filter
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_NET_RATE)]
    public class CvdNetRateQueryFilter : SizekBRateToBytesQueryFilter
    {
        #region c-tor
        /// <summary>
        /// Net rate goes through SizekBRateToBytesQueryFilter rather than the plain numeric base.
        /// </summary>
        public CvdNetRateQueryFilter()
            : base("container.netRate", ElementProperties.CVD_NET_RATE)
        {
            PageGetter = new PvdPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// cvd ip address filter
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_IP_ADDRESS_V4)]
    public class CvdIpAddressV4QueryFilter : StringQueryFilter
    {
        #region c-tor
        /// <summary>
        /// The IPv4 address is matched as a string, not parsed into an address value.
        /// </summary>
        public CvdIpAddressV4QueryFilter()
                    : base("container.ipAddressV4", ElementProperties.CVD_IP_ADDRESS_V4)
        {
            PageGetter = new PvdPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// cvd BRs name failter
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_BRANCH_REFLECTOR_NAME)]
    public class CvdBrNameQueryFilter : StringQueryFilter
    {
        #region c-tor
        /// <summary>
        /// Branch reflector name comes from the "containerBranchReflector" path, while the id
        /// filter below reads "container.branchReflectorId" on the container.
        /// </summary>
        public CvdBrNameQueryFilter()
                    : base("containerBranchReflector.machineName", ElementProperties.CVD_BRANCH_REFLECTOR_NAME)
        {
            PageGetter = new PvdPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// cvd BRs id failter
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_BRANCH_REFLECTOR_ID)]
    public class CvdBrIdQueryFilter : NumericQueryFilter
    {
        #region c-tor
        public CvdBrIdQueryFilter()
                    : base("container.branchReflectorId", ElementProperties.CVD_BRANCH_REFLECTOR_ID)
        {
            PageGetter = new PvdPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// cvd description filter
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_COMMENT)]
    public class CvdCommentQueryFilter : StringQueryFilter
    {
        #region c-tor
        /// <summary>
        /// The description column maps to the "comment" property.
        /// </summary>
        public CvdCommentQueryFilter()
                    : base("comment", ElementProperties.CVD_COMMENT)
        {
            PageGetter = new PvdPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// os lic type filter
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_OS_LIC_TYPE)]
    public class CvdOsLicTypeQueryFilter : StringQueryFilter
    {
        #region c-tor
        public CvdOsLicTypeQueryFilter()
            : base("osLicenseType", ElementProperties.CVD_OS_LIC_TYPE)
        {
            PageGetter = new PvdPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// cvd assign date filter
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_ASSIGN_DATE)]
    public class CvdAssignDateQueryFilter : DateTimeQueryFilter
    {
        #region c-tor
        /// <summary>
        /// Assign date and archive date below are separate date-time columns on the CVD.
        /// </summary>
        public CvdAssignDateQueryFilter()
            : base("assignDate", ElementProperties.CVD_ASSIGN_DATE)
        {
            PageGetter = new PvdPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// cvd archive date filter
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_ARCHIVE_DATE)]
    public class CvdArchiveDateQueryFilter : DateTimeQueryFilter
    {
        #region c-tor
        public CvdArchiveDateQueryFilter()
            : base("archiveDate", ElementProperties.CVD_ARCHIVE_DATE)
        {
            PageGetter = new PvdPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// Cvd profile username filter.
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_USERS_NAME)]
    public class CvdProfileUsernameQueryFilter : StringQueryFilter
    {
        #region c-tor
        /// <summary>
        /// User name is matched on the related user's "activationUserName" property.
        /// </summary>
        public CvdProfileUsernameQueryFilter()
            : base("user.activationUserName", ElementProperties.CVD_USERS_NAME)
        {
            PageGetter = new PvdPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// cvd alarm state filter
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_ALARM_STATE)]
    public class CvdAlarmStateQueryFilter : BoolQueryFilter
    {
        #region c-tor
        /// <summary>
        /// Alarm state is a boolean column on "alarmTriggered".
        /// </summary>
        public CvdAlarmStateQueryFilter()
            : base("alarmTriggered", ElementProperties.CVD_ALARM_STATE)
        {
            PageGetter = new PvdPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// Cvd policy ID filter
    /// </summary>
    [QueryFilterType(ElementProperties.CVD_POLICY_ID)]
    public class CvdPolicyIdQueryFilter : NumericQueryFilter
    {
        #region c-tor
        /// <summary>
        /// This is the one filter in this group that uses PolicyPageGetter; its path is
        /// "policy.policyid".
        /// </summary>
        public CvdPolicyIdQueryFilter()
            : base("policy.policyid", ElementProperties.CVD_POLICY_ID)
        {
            PageGetter = new PolicyPageGetter(this);
        }
        #endregion
    }
}
