/*
 * Returns an audit event's numeric ID as the identity key for that element.
 */
using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic
{
    public class AuditEventIdentityExtractor : IIdentityExtractor<AuditEventInfo, long>
    {
        public long ExtractIdentity(AuditEventInfo element)
        {
            return element.ID;
        }
    }
}
