using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Compliance is compared as a plain number on "compliance".
    /// </summary>
    [QueryFilterType(ElementProperties.PvdCompliance)]
    public class PvdComplianceQueryFilter : NumericQueryFilter
    {
        public PvdComplianceQueryFilter()
            : base("compliance", ElementProperties.PvdCompliance)
        {
            PageGetter = new PvdPageGetter(this);
        }
    }
}
