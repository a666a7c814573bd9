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
    /// bi rules details id failter
    /// </summary>
    [QueryFilterType(ElementProperties.BiRulesDetailsIdQueryFilter)]
    public class BiRulesDetailsIdQueryFilter : NumericQueryFilter
    {
        #region c-tor
        /// <summary>
        /// All rule-detail filters share BiRulesDetailsPageGetter and read root properties of the
        /// rule entity.
        /// </summary>
        public BiRulesDetailsIdQueryFilter()
            : base("id", ElementProperties.BiRulesDetailsIdQueryFilter)
        {
            PageGetter = new BiRulesDetailsPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// name failter
    /// </summary>
    [QueryFilterType(ElementProperties.BiRulesDetailsNameQueryFilter)]
    public class BiRulesDetailsNameQueryFilter : StringQueryFilter
    {
        #region c-tor
        public BiRulesDetailsNameQueryFilter()
            : base("name", ElementProperties.BiRulesDetailsNameQueryFilter)
        {
            PageGetter = new BiRulesDetailsPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// description failter
    /// </summary>
    [QueryFilterType(ElementProperties.BiRulesDetailsDescriptionQueryFilter)]
    public class BiRulesDetailsDescriptionQueryFilter : StringQueryFilter
    {
        #region c-tor
        public BiRulesDetailsDescriptionQueryFilter()
            : base("description", ElementProperties.BiRulesDetailsDescriptionQueryFilter)
        {
            PageGetter = new BiRulesDetailsPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// BI Creation Date failter
    /// </summary>
    [QueryFilterType(ElementProperties.BiRulesDetailsDateQueryFilter)]
    public class BiRulesDetailsDateQueryFilter : DateTimeQueryFilter
    {
        #region c-tor
        /// <summary>
        /// Matches the creationDate property using the date rules of DateTimeQueryFilter.
        /// </summary>
        public BiRulesDetailsDateQueryFilter()
            : base("creationDate", ElementProperties.BiRulesDetailsDateQueryFilter)
        {
            PageGetter = new BiRulesDetailsPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// bi rules details status failter
    /// </summary>
    [QueryFilterType(ElementProperties.BiRulesDetailsStatusQueryFilter)]
    public class BiRulesDetailsStatusQueryFilter : NumericQueryFilter
    {
        #region c-tor
        /// <summary>
        /// Status is compared as a number, so searches must pass its numeric code rather than a
        /// display text.
        /// </summary>
        public BiRulesDetailsStatusQueryFilter()
            : base("status", ElementProperties.BiRulesDetailsStatusQueryFilter)
        {
            PageGetter = new BiRulesDetailsPageGetter(this);
        }
        #endregion
    }
}
