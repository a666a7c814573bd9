using Ralsalia.Common;

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// The three AD entity filters differ only in the property passed to the shared base: "name"
    /// for groups.
    /// </summary>
    [QueryFilterType(ElementProperties.PvdAdGroup)]
    public class PvdAdGroupQueryFilter : PvdAdEntityQueryFilterBase
    {
        public PvdAdGroupQueryFilter() : base("name", ElementProperties.PvdAdGroup)
        {
            PageGetter = new PvdPageGetter(this);
        }
    }


    /// <summary>
    /// Uses "organizationalUnit" on the same base.
    /// </summary>
    [QueryFilterType(ElementProperties.PvdAdOrganizationalUnit)]
    public class PvdAdOrganizationalUnitQueryFilter : PvdAdEntityQueryFilterBase
    {
        public PvdAdOrganizationalUnitQueryFilter()
            : base("organizationalUnit", ElementProperties.PvdAdOrganizationalUnit)
        {
            PageGetter = new PvdPageGetter(this);
        }
    }


    /// <summary>
    /// Uses "domain" on the same base.
    /// </summary>
    [QueryFilterType(ElementProperties.PvdAdDomain)]
    public class PvdAdDomainQueryFilter : PvdAdEntityQueryFilterBase
    {
        public PvdAdDomainQueryFilter() : base("domain", ElementProperties.PvdAdDomain)
        {
            PageGetter = new PvdPageGetter(this);
        }
    }
}
