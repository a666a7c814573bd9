/*
 * Request pairing one policy identifier with the inherited typed CVD list.
 */
using Ralsalia.Common.SerializedObjects;
using Web.Management.Core.Search;

namespace Web.Management.Controllers
{
    public class AssignPolicyRequest : CvdsWithTypeRequest
    {
        public PolicyIdentifier PolicyIdentifier { get; set; }
    }
}
