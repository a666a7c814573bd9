using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// The field code says UserEmail, but the stored path is "username".
    /// </summary>
    [QueryFilterType(ElementProperties.AuditEventUserEmail)]
    public class AuditEventUsernameQueryFilter : StringQueryFilter
    {
        public AuditEventUsernameQueryFilter()
            : base("username", ElementProperties.AuditEventUserEmail)
        {
            PageGetter = new AuditEventPageGetter(this);
        }
    }
}
