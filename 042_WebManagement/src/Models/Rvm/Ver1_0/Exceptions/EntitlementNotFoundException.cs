using System;

namespace Web.Management.Models.Rvm.Ver1_0.Exceptions
{
    /// <summary>
    /// No entitlement has the given id; the REST controllers answer it with 404.
    /// </summary>
    public class EntitlementNotFoundException : Exception
    {
        public EntitlementNotFoundException(Guid id)
            : base(string.Format("Entitlement {0} was not found", id))
        {
        }
    }
}
