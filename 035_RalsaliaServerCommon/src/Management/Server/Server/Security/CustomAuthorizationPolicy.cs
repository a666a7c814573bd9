using System;
using System.Collections.Generic;
using System.IdentityModel.Claims;
using System.IdentityModel.Policy;
using System.Linq;
using System.Security.Principal;

namespace Ralsalia.Server.Common.Management.Server.Server.Security
{
    /// <summary>
    /// Gives each call of a service host the principal of its Windows caller, so that the role
    /// demands on the service operations are checked against the caller's permissions.
    /// </summary>
    public class CustomAuthorizationPolicy : IAuthorizationPolicy, IDisposable
    {
        private readonly PrincipalsCache principalsCache;
        private readonly string id = Guid.NewGuid().ToString();

        public CustomAuthorizationPolicy(PrincipalsCache principalsCache)
        {
            this.principalsCache = principalsCache;
        }

        public bool Evaluate(EvaluationContext evaluationContext, ref object state)
        {
            object identities;
            if (!evaluationContext.Properties.TryGetValue("Identities", out identities))
            {
                return false;
            }

            var identity = ((IEnumerable<IIdentity>)identities).OfType<WindowsIdentity>().FirstOrDefault();
            if (identity == null)
            {
                return false;
            }

            evaluationContext.Properties["Principal"] = principalsCache.GetPrincipal(identity);
            return true;
        }

        public ClaimSet Issuer
        {
            get { return ClaimSet.System; }
        }

        public string Id
        {
            get { return id; }
        }

        public void Dispose()
        {
            principalsCache.Clear();
        }
    }
}
