using NHibernate;
using NHibernate.Criterion;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Core;
using Ralsalia.Server.Common.PageGetter;

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// cvd container connect time failter
    /// </summary>
    [QueryFilterType(ElementProperties.CvdContainerConnectTimeQueryFilter)]
    public class CvdContainerConnectTimeQueryFilter : DateTimeQueryFilter
    {
        #region c-tor
        /// <summary>
        /// Dotted paths such as container.connectTime resolve only if the queried entity, or the
        /// criteria the page getter builds, exposes container as an association, alias or
        /// component.
        /// </summary>
        public CvdContainerConnectTimeQueryFilter()
            : base("container.connectTime", ElementProperties.CvdContainerConnectTimeQueryFilter)
        {
            PageGetter = new PvdPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// cvd volume failter
    /// </summary>
    [QueryFilterType(ElementProperties.CvdVolumeQueryFilter)]
    public class CvdVolumeQueryFilter : StringQueryFilter
    {
        #region c-tor
        /// <summary>
        /// This path starts at volume rather than container, so it depends on a volume association
        /// being reachable instead.
        /// </summary>
        public CvdVolumeQueryFilter()
            : base("volume.name", ElementProperties.CvdVolumeQueryFilter)
        {
            PageGetter = new PvdPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// cvd container vendor failter
    /// </summary>
    [QueryFilterType(ElementProperties.CvdContainerVendorQueryFilter)]
    public class CvdContainerVendorQueryFilter : StringQueryFilter
    {
        #region c-tor
        /// <summary>
        /// Unlike the container-prefixed filters, vendor, osVersion and laptop are read as
        /// properties of the root entity.
        /// </summary>
        public CvdContainerVendorQueryFilter()
            : base("vendor", ElementProperties.CvdContainerVendorQueryFilter)
        {
            PageGetter = new PvdPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// container os code failter
    /// </summary>
    [QueryFilterType(ElementProperties.CvdContainerOsQueryFilter)]
    public class CvdContainerOsQueryFilter : NumericQueryFilter
    {
        #region c-tor
        /// <summary>
        /// The os code is compared numerically here, so a search has to pass the code as a number.
        /// </summary>
        public CvdContainerOsQueryFilter()
            : base("osVersion", ElementProperties.CvdContainerOsQueryFilter)
        {
            PageGetter = new PvdPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// container is laptop filter
    /// </summary>
    [QueryFilterType(ElementProperties.CvdContainerLaptopQueryFilter)]
    public class CvdContainerLaptopQueryFilter : NumericQueryFilter
    {
        #region c-tor
        /// <summary>
        /// The laptop flag goes through NumericQueryFilter, so a search passes a number rather than
        /// true or false.
        /// </summary>
        public CvdContainerLaptopQueryFilter()
            : base("laptop", ElementProperties.CvdContainerLaptopQueryFilter)
        {
            PageGetter = new PvdPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// container proxy state failter
    /// </summary>
    [QueryFilterType(ElementProperties.CvdContainerProxyQueryFilter)]
    public class CvdContainerProxyQueryFilter : ThreeFieldsQueryFilter
    {
        #region c-tor
        /// <summary>
        /// The fourth field is null, so the page getter works only with id plus the proxy and pause
        /// flags.
        /// </summary>
        public CvdContainerProxyQueryFilter()
            : base("id", "container.proxy", "container.proxyPause", null, ElementProperties.CvdContainerProxyQueryFilter)
        {
            // This uses the container variant of the three-field page getter, not the
            // PvdPageGetter that the single-field filters use.
            PageGetter = new ContainerThreeFieldsPageGetter(this);
        }
        #endregion

        /// <summary>
        /// Maps the three proxy states onto the two stored flags. Only Equal and NotEqual produce a
        /// criterion.
        /// </summary>
        public override ICriterion ApplyFilterInternal(ISession session, ICriteria criteria, QueryFilterOperator op, object value)
        {
            // The value must unbox to ProxyState. A null or another boxed type throws here, before
            // any criterion is built.
            var containerProxyState = (ProxyState)value;

            AbstractCriterion expression = Restrictions.Eq("container.proxy", ProxyState.STATE_ON);

            switch (containerProxyState)
            {
                // Off is matched on the proxy flag alone, whatever the pause flag holds.
                case ProxyState.STATE_OFF:
                    expression = Restrictions.Eq("container.proxy", false);
                    break;
                // On also requires the pause flag to be false, so a paused proxy is never counted
                // as on.
                case ProxyState.STATE_ON:
                    expression = Restrictions.And(
                                Restrictions.Eq("container.proxy", true),
                                Restrictions.Eq("container.proxyPause", false));
                    break;
                // Paused needs both flags true. A row with proxyPause true but proxy false falls
                // under off, not paused.
                case ProxyState.STATE_PAUSED:
                    expression = Restrictions.And(
                        Restrictions.Eq("container.proxy", true),
                        Restrictions.Eq("container.proxyPause", true));
                    break;
            }

            switch (op.EnumValue)
            {
                case QueryFilterOperator.Codes.Equal:
                    return expression;

                case QueryFilterOperator.Codes.NotEqual:
                    // The negation covers the other two states. For example, NotEqual STATE_ON
                    // matches rows with proxy false and rows with both flags true.
                    return Restrictions.Not(expression);

                // Any operator other than Equal or NotEqual yields a null criterion.
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// container model name  failter
    /// </summary>
    [QueryFilterType(ElementProperties.CvdContainerModelQueryFilter)]
    public class CvdContainerModelQueryFilter : StringQueryFilter
    {
        #region c-tor
        public CvdContainerModelQueryFilter() :
            base("container.model", ElementProperties.CvdContainerModelQueryFilter)
        {
            PageGetter = new PvdPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// client version name/code failter
    /// </summary>
    [QueryFilterType(ElementProperties.CvdContainerVersionQueryFilter)]
    public class CvdContainerVersionQueryFilter : StringQueryFilter
    {
        #region c-tor
        public CvdContainerVersionQueryFilter()
            : base("container.version", ElementProperties.CvdContainerVersionQueryFilter)
        {
            PageGetter = new PvdPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// client pending state failter
    /// </summary>
    [QueryFilterType(ElementProperties.CvdContainerPendingStateQueryFilter)]
    public class CvdContainerPendingStateQueryFilter : NumericQueryFilter
    {
        #region c-tor
        public CvdContainerPendingStateQueryFilter()
            : base("container.pendingState", ElementProperties.CvdContainerPendingStateQueryFilter)
        {
            PageGetter = new PvdPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// cvd serial number failter
    /// </summary>
    [QueryFilterType(ElementProperties.CvdContainerIdQueryFilter)]
    public class CvdContainerIdQueryFilter : StringQueryFilter
    {
        #region c-tor
        /// <summary>
        /// The serial number is searched with string rules on container.id.
        /// </summary>
        public CvdContainerIdQueryFilter()
                    : base("container.id", ElementProperties.CvdContainerIdQueryFilter)
        {
            PageGetter = new PvdPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// cvd policy management only filter
    /// </summary>
    [QueryFilterType(ElementProperties.CvdImageManagementOnlyQueryFilter)]
    public class CvdImageManagementOnlyQueryFilter : StringQueryFilter
    {
        #region c-tor
        public CvdImageManagementOnlyQueryFilter()
                    : base("policy.noUploads", ElementProperties.CvdImageManagementOnlyQueryFilter)
        {
            PageGetter = new PvdPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// cvd container Filter
    /// </summary>
    [QueryFilterType(ElementProperties.CvdContainerQueryFilter)]
    public class CvdContainerQueryFilter : QueryColumnFilterBase
    {
        #region c-tor
        /// <summary>
        /// This filter takes no typed comparison base and shares container.id with the
        /// serial-number filter. The two are told apart only by their field code.
        /// </summary>
        public CvdContainerQueryFilter() :
            base("container.id", ElementProperties.CvdContainerQueryFilter)
        {
            PageGetter = new PvdPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// client product version name/code failter
    /// </summary>
    [QueryFilterType(ElementProperties.CvdContainerProductVersionQueryFilter)]
    public class CvdContainerProductVersionQueryFilter : StringQueryFilter
    {
        #region c-tor
        public CvdContainerProductVersionQueryFilter() :
            base("container.productVersion", ElementProperties.CvdContainerProductVersionQueryFilter)
        {
            PageGetter = new PvdPageGetter(this);
        }
        #endregion
    }

    [QueryFilterType(ElementProperties.CvdContainerClientStatusQueryFilter)]
    public class CvdContainerClientStatusQueryFilter : ContainerStatusQueryFilter
    {
        #region c-tor
        /// <summary>
        /// Status combines container.status.state with the verifyingDownload flag. The comparison
        /// logic lives in ContainerStatusQueryFilter, and paging uses ThreeFieldsPageGetter rather
        /// than a Pvd getter.
        /// </summary>
        public CvdContainerClientStatusQueryFilter() : base("id", "container.status.state", "container.status.verifyingDownload", ElementProperties.CvdContainerClientStatusQueryFilter)
        {
            PageGetter = new ThreeFieldsPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// container net state failter
    /// </summary>
    [QueryFilterType(ElementProperties.CvdContainerConnectionStateQueryFilter)]
    public class CvdContainerConnectionStateQueryFilter : ContainerConnectionStateQueryFilter
    {
        #region c-tor
        /// <summary>
        /// This base constructor takes no field code, so the code is assigned in the body.
        /// </summary>
        public CvdContainerConnectionStateQueryFilter()
            : base("id", "container.state", "container.attributes", null)
        {
            // FieldCode is set before the page getter is created, so the getter receives this
            // filter already carrying the cvd code.
            FieldCode = ElementProperties.CvdContainerConnectionStateQueryFilter;
            PageGetter = new PvdThreeFieldsPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// client progress failter
    /// </summary>
    [QueryFilterType(ElementProperties.CvdContainerOperationProgressQueryFilter)]
    public class CvdContainerOperationProgressQueryFilter : NumericQueryFilter
        
    {
        #region c-tor
        public CvdContainerOperationProgressQueryFilter()
            : base("container.operationProgress", ElementProperties.CvdContainerOperationProgressQueryFilter)
        {
            PageGetter = new PvdPageGetter(this);
        }
        
        #endregion
    }
    
    /// <summary>
    /// cvd net rate filter
    /// </summary>
    [QueryFilterType(ElementProperties.CvdNetRateQueryFilter)]
    public class CvdNetRateQueryFilter : SizekBRateToBytesQueryFilter
    {
        #region c-tor
        /// <summary>
        /// Handling of units between the searched rate and the stored netRate comes from the
        /// SizekBRateToBytesQueryFilter base.
        /// </summary>
        public CvdNetRateQueryFilter()
            : base("container.netRate", ElementProperties.CvdNetRateQueryFilter)
        {
            PageGetter = new PvdPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// cvd ip address filter
    /// </summary>
    [QueryFilterType(ElementProperties.CvdIpAddressV4QueryFilter)]
    public class CvdIpAddressV4QueryFilter : StringQueryFilter
    {
        #region c-tor
        public CvdIpAddressV4QueryFilter()
                    : base("container.ipAddressV4", ElementProperties.CvdIpAddressV4QueryFilter)
        {
            PageGetter = new PvdPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// cvd BRs name failter
    /// </summary>
    [QueryFilterType(ElementProperties.CvdBrNameQueryFilter)]
    public class CvdBrNameQueryFilter : StringQueryFilter
    {
        #region c-tor
        /// <summary>
        /// The branch reflector name comes from the containerBranchReflector path, while the id
        /// filter below reads container.branchReflectorId.
        /// </summary>
        public CvdBrNameQueryFilter()
                    : base("containerBranchReflector.machineName", ElementProperties.CvdBrNameQueryFilter)
        {
            PageGetter = new PvdPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// cvd BRs id failter
    /// </summary>
    [QueryFilterType(ElementProperties.CvdBrIdQueryFilter)]
    public class CvdBrIdQueryFilter : NumericQueryFilter
    {
        #region c-tor
        public CvdBrIdQueryFilter()
                    : base("container.branchReflectorId", ElementProperties.CvdBrIdQueryFilter)
        {
            PageGetter = new PvdPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// cvd description filter
    /// </summary>
    [QueryFilterType(ElementProperties.CvdCommentQueryFilter)]
    public class CvdCommentQueryFilter : StringQueryFilter
    {
        #region c-tor
        public CvdCommentQueryFilter()
                    : base("comment", ElementProperties.CvdCommentQueryFilter)
        {
            PageGetter = new PvdPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// os lic type filter
    /// </summary>
    [QueryFilterType(ElementProperties.CvdOsLicTypeQueryFilter)]
    public class CvdOsLicTypeQueryFilter : StringQueryFilter
    {
        #region c-tor
        public CvdOsLicTypeQueryFilter()
            : base("osLicenseType", ElementProperties.CvdOsLicTypeQueryFilter)
        {
            PageGetter = new PvdPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// cvd assign date filter
    /// </summary>
    [QueryFilterType(ElementProperties.CvdAssignDateQueryFilter)]
    public class CvdAssignDateQueryFilter : DateTimeQueryFilter
    {
        #region c-tor
        public CvdAssignDateQueryFilter()
            : base("assignDate", ElementProperties.CvdAssignDateQueryFilter)
        {
            PageGetter = new PvdPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// cvd archive date filter
    /// </summary>
    [QueryFilterType(ElementProperties.CvdArchiveDateQueryFilter)]
    public class CvdArchiveDateQueryFilter : DateTimeQueryFilter
    {
        #region c-tor
        public CvdArchiveDateQueryFilter()
            : base("archiveDate", ElementProperties.CvdArchiveDateQueryFilter)
        {
            PageGetter = new PvdPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// Cvd profile username filter.
    /// </summary>
    [QueryFilterType(ElementProperties.CvdProfileUsernameQueryFilter)]
    public class CvdProfileUsernameQueryFilter : StringQueryFilter
    {
        #region c-tor
        /// <summary>
        /// Matches on the activation user name of the user association, not on a property of the
        /// container.
        /// </summary>
        public CvdProfileUsernameQueryFilter()
            : base("user.activationUserName", ElementProperties.CvdProfileUsernameQueryFilter)
        {
            PageGetter = new PvdPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// cvd alarm state filter
    /// </summary>
    [QueryFilterType(ElementProperties.CvdAlarmStateQueryFilter)]
    public class CvdAlarmStateQueryFilter : BoolQueryFilter
    {
        #region c-tor
        /// <summary>
        /// alarmTriggered is matched as a bool through BoolQueryFilter.
        /// </summary>
        public CvdAlarmStateQueryFilter()
            : base("alarmTriggered", ElementProperties.CvdAlarmStateQueryFilter)
        {
            PageGetter = new PvdPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// Cvd policy ID filter
    /// </summary>
    [QueryFilterType(ElementProperties.CvdPolicyIdQueryFilter)]
    public class CvdPolicyIdQueryFilter : NumericQueryFilter
    {
        #region c-tor
        /// <summary>
        /// Paged by PolicyPageGetter rather than PvdPageGetter. The policy.policyid path needs a
        /// policy association on the criteria that getter builds.
        /// </summary>
        public CvdPolicyIdQueryFilter()
            : base("policy.policyid", ElementProperties.CvdPolicyIdQueryFilter)
        {
            PageGetter = new PolicyPageGetter(this);
        }
        #endregion
    }
}
