using Web.Management.Core.Search;

namespace Web.Management.Controllers
{
    /// <summary>
    /// The CVDs whose layers are enforced, and whether the enforcement also cleans up what the
    /// layers do not hold.
    /// </summary>
    public class EnforceAllLayersRequest : CvdsWithTypeRequest
    {
        public bool Mcleanup { get; set; }
    }
}
