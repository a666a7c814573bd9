/*
 * Request body carrying an array of policy identifiers in one call.
 */
using Ralsalia.Common.SerializedObjects;

namespace Web.Management.Controllers
{
    public class PolicyIdsRequest
    {
        public PolicyIdentifier[] PolicyIds { get; set; }
    }
}
