using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Matches the operation by its number on "operation.id", not by its text.
    /// </summary>
    [QueryFilterType(ElementProperties.AuditEventOpCode)]
    public class AuditEventOperationCodeQueryFilter: NumericQueryFilter
    {
        public AuditEventOperationCodeQueryFilter()
            :
                base("operation.id", ElementProperties.AuditEventOpCode)
        {
            PageGetter = new EventPageGetter(this);
        }
    }
}
