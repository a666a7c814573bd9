using Ralsalia.Common.SerializedObjects;

namespace Web.Management.Controllers
{
    /// <summary>
    /// The layer version whose CVDs on other versions of the same layer are asked for.
    /// </summary>
    public class CheckIfUpdateRequiredRequest
    {
        public ImageIdentifier BiIdentifier { get; set; }
    }
}
