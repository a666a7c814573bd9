/*
 * Numeric filter tagged AUDITEVENT_OPERATION_CODE that compares the nested "operation.id" path and
 * pages through an EventPageGetter rather than an AuditEventPageGetter.
 */
using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.AUDITEVENT_OPERATION_CODE)]
    public class AuditEventOperationCodeQueryFilter: NumericQueryFilter
    {
        public AuditEventOperationCodeQueryFilter()
            :
                base("operation.id", ElementProperties.AUDITEVENT_OPERATION_CODE)
        {
            PageGetter = new EventPageGetter(this);
        }
    }
}
