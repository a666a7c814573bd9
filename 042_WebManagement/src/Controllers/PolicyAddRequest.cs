/*
 * Request body for creating a policy: name, description, user and unprotected image areas,
 * configuration and volumes.
 */
using Ralsalia.Common.SerializedObjects;

namespace Web.Management.Controllers
{
	public class PolicyAddRequest
	{
		public string Name { get; set; }
		public string Description { get; set; }
		public ImageArea UserArea { get; set; }
		public ImageArea UnprotectedArea { get; set; }
		public DesktopPolicyConfiguration Configuration { get; set; }
		public DesktopPolicyVolumes Volumes { get; set; }
	}
}
