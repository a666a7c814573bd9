/*
 * Maps the columns of BI rules details to typed query filters: id, name, description, creation
 * date and status. Each constructor passes a property path on the rules record, together with the
 * same ElementProperties code named in its attribute, to a numeric, string or date-time base. It
 * then attaches a BiRulesDetailsPageGetter built from the new filter.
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
    /// bi rules details id failter
    /// </summary>
    [QueryFilterType(ElementProperties.BI_RULES_ID)]
    public class BiRulesDetailsIdQueryFilter : NumericQueryFilter
    {
        #region c-tor
        public BiRulesDetailsIdQueryFilter()
            : base("id", ElementProperties.BI_RULES_ID)
        {
            PageGetter = new BiRulesDetailsPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// name failter
    /// </summary>
    [QueryFilterType(ElementProperties.BI_RULES_NAME)]
    public class BiRulesDetailsNameQueryFilter : StringQueryFilter
    {
        #region c-tor
        /// <summary>
        /// Name and description below are plain string columns on the rules record.
        /// </summary>
        public BiRulesDetailsNameQueryFilter()
            : base("name", ElementProperties.BI_RULES_NAME)
        {
            PageGetter = new BiRulesDetailsPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// description failter
    /// </summary>
    [QueryFilterType(ElementProperties.BI_RULES_DESCRIPTION)]
    public class BiRulesDetailsDescriptionQueryFilter : StringQueryFilter
    {
        #region c-tor
        public BiRulesDetailsDescriptionQueryFilter()
            : base("description", ElementProperties.BI_RULES_DESCRIPTION)
        {
            PageGetter = new BiRulesDetailsPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// BI Creation Date failter
    /// </summary>
    [QueryFilterType(ElementProperties.BI_RULES_DATE)]
    public class BiRulesDetailsDateQueryFilter : DateTimeQueryFilter
    {
        #region c-tor
        /// <summary>
        /// The BI_RULES_DATE column maps to the "creationDate" property, so date comparisons run
        /// against the creation time.
        /// </summary>
        public BiRulesDetailsDateQueryFilter()
            : base("creationDate", ElementProperties.BI_RULES_DATE)
        {
            PageGetter = new BiRulesDetailsPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// bi rules details status failter
    /// </summary>
    [QueryFilterType(ElementProperties.BI_RULES_STATUS)]
    public class BiRulesDetailsStatusQueryFilter : NumericQueryFilter
    {
        #region c-tor
        /// <summary>
        /// Status goes through the numeric base, so it is matched as a number rather than as text.
        /// </summary>
        public BiRulesDetailsStatusQueryFilter()
            : base("status", ElementProperties.BI_RULES_STATUS)
        {
            PageGetter = new BiRulesDetailsPageGetter(this);
        }
        #endregion
    }
}
