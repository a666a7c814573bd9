/*
 * Numeric audit-event filter on the "id" property, tagged AUDITEVENT_ID, paging its results
 * through an AuditEventPageGetter bound to itself.
 */
using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.AUDITEVENT_ID)]
    public class AuditEventIdQueryFilter : NumericQueryFilter
    {
        public AuditEventIdQueryFilter()
            : base("id", ElementProperties.AUDITEVENT_ID)
        {
            PageGetter = new AuditEventPageGetter(this);
        }
    }
}
