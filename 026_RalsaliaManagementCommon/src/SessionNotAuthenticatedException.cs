/*
 * Defines a SecurityAccessDeniedException subtype whose constructor only passes its message to the
 * base.
 */
using System.ServiceModel.Security;

namespace Ralsalia.Management.Common
{
    public class SessionNotAuthenticatedException : SecurityAccessDeniedException
    {
        public SessionNotAuthenticatedException(string msg)
            : base(msg)
        { }
    }
}
