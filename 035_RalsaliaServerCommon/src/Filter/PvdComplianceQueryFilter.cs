/*
 * Numeric CVD filter on the "compliance" property, tagged CVD_COMPLIANCE, whose results page
 * through a PvdPageGetter bound to itself.
 */
using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.CVD_COMPLIANCE)]
    public class PvdComplianceQueryFilter : NumericQueryFilter
    {
        public PvdComplianceQueryFilter()
            : base("compliance", ElementProperties.CVD_COMPLIANCE)
        {
            PageGetter = new PvdPageGetter(this);
        }
    }
}
