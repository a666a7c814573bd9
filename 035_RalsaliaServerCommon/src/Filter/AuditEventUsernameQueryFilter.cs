/*
 * String audit-event filter on the "username" property, tagged AUDITEVENT_USERNAME, paging results
 * through an AuditEventPageGetter bound to itself.
 */
using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.AUDITEVENT_USERNAME)]
    public class AuditEventUsernameQueryFilter : StringQueryFilter
    {
        public AuditEventUsernameQueryFilter()
            : base("username", ElementProperties.AUDITEVENT_USERNAME)
        {
            PageGetter = new AuditEventPageGetter(this);
        }
    }
}
