/*
 * Request body for changing the policy named by PolicyIdentifier, with the same fields as
 * PolicyAddRequest plus an IsFullUpdate flag.
 */
using Ralsalia.Common.SerializedObjects;

namespace Web.Management.Controllers
{
    public class PolicyUpdateRequest
    {
        public PolicyIdentifier PolicyIdentifier { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public ImageArea UserArea { get; set; }
        public ImageArea UnprotectedArea { get; set; }
        public DesktopPolicyConfiguration Configuration { get; set; }
        public DesktopPolicyVolumes Volumes { get; set; }
        public bool IsFullUpdate { get; set; }
    }
}
