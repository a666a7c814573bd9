using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Web.Management.Controllers
{
    /// <summary>
    /// The collections to migrate, the base layer and app layers they move to, and the domain they
    /// join.
    /// </summary>
    public class OsMigrationRequest
    {
        public long[] CollectionsIds { get; set; }
        public DomainInfo DomainInfo { get; set; }
        public ImageIdentifier LayerIdentifier { get; set; }
        public IList<ImageIdentifier> AppLayerIdentifiers { get; set; }
    }
}
