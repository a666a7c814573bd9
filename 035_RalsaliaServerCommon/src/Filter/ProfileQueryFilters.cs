/*
 * Declares three profile filters: a numeric one for id and string ones for name and description.
 * Each is tagged with its ElementProperties key and gets its own ProfilePageGetter built around
 * itself.
 */
using Ralsalia.Server.Common.QueryProviders;
using Ralsalia.Common;

namespace Ralsalia.Server.Common.Filter
{
    #region Profile query filter

    /// <summary>
    /// The attribute key is a compile-time constant and matches the key passed to the base
    /// constructor.
    /// </summary>
    [QueryFilterType(ElementProperties.PROFILE_ID)]
    public class ProfileIdQueryFilter : NumericQueryFilter
    {
        public ProfileIdQueryFilter() : base("id", ElementProperties.PROFILE_ID)
        {
            // This is set after the base constructor, so the getter receives a filter that already
            // holds "id" and its key.
            PageGetter = new ProfilePageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.PROFILE_NAME)]
    public class ProfileNameQueryFilter : StringQueryFilter
    {
        public ProfileNameQueryFilter() : base("name", ElementProperties.PROFILE_NAME)
        {
            PageGetter = new ProfilePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.PROFILE_DESCRIPTION)]
    public class ProfileDescriptionQueryFilter : StringQueryFilter
    {
        public ProfileDescriptionQueryFilter() : base("description", ElementProperties.PROFILE_DESCRIPTION)
        {
            PageGetter = new ProfilePageGetter(this);
        }
    }
    #endregion
}
