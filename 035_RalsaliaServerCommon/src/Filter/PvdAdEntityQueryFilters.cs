/*
 * Three CVD filters, tagged with the container AD group, organizational unit and domain codes,
 * each pass one property path ("name", "organizationalUnit" or "domain") to
 * PvdAdEntityQueryFilterBase together with that code. Each constructor then binds a PvdPageGetter
 * to the new instance, so all three page their CVD results the same way and differ only in path
 * and code.
 */
using Ralsalia.Common;

namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.CVD_CONTAINER_AD_GROUP_NAME)]
    public class PvdAdGroupQueryFilter : PvdAdEntityQueryFilterBase
    {
        public PvdAdGroupQueryFilter() : base("name", ElementProperties.CVD_CONTAINER_AD_GROUP_NAME)
        {
            PageGetter = new PvdPageGetter(this);
        }
    }


    [QueryFilterType(ElementProperties.CVD_CONTAINER_AD_ORGANIZATIONAL_UNIT_NAME)]
    public class PvdAdOrganizationalUnitQueryFilter : PvdAdEntityQueryFilterBase
    {
        public PvdAdOrganizationalUnitQueryFilter()
            : base("organizationalUnit", ElementProperties.CVD_CONTAINER_AD_ORGANIZATIONAL_UNIT_NAME)
        {
            PageGetter = new PvdPageGetter(this);
        }
    }


    [QueryFilterType(ElementProperties.CVD_CONTAINER_AD_DOMAIN_NAME)]
    public class PvdAdDomainQueryFilter : PvdAdEntityQueryFilterBase
    {
        public PvdAdDomainQueryFilter() : base("domain", ElementProperties.CVD_CONTAINER_AD_DOMAIN_NAME)
        {
            PageGetter = new PvdPageGetter(this);
        }
    }
}
