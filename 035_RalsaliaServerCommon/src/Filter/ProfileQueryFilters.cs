using Ralsalia.Server.Common.QueryProviders;
using Ralsalia.Common;

namespace Ralsalia.Server.Common.Filter
{
    #region Profile query filter

    /// <summary>
    /// Profiles reuse the field names "id", "name" and "description", which also appear on volumes
    /// and drivers. Each filter reads its own list because each constructs a different page getter.
    /// </summary>
    [QueryFilterType(ElementProperties.ProfileId)]
    public class ProfileIdQueryFilter : NumericQueryFilter
    {
        public ProfileIdQueryFilter() : base("id", ElementProperties.ProfileId)
        {
            PageGetter = new ProfilePageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.ProfileName)]
    public class ProfileNameQueryFilter : StringQueryFilter
    {
        /// <summary>
        /// Name and description are matched as text.
        /// </summary>
        public ProfileNameQueryFilter() : base("name", ElementProperties.ProfileName)
        {
            PageGetter = new ProfilePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.ProfileDescription)]
    public class ProfileDescriptionQueryFilter : StringQueryFilter
    {
        public ProfileDescriptionQueryFilter() : base("description", ElementProperties.ProfileDescription)
        {
            PageGetter = new ProfilePageGetter(this);
        }
    }
    #endregion
}
