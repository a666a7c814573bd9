using System.Collections.Generic;
using Ralsalia.Server.Common.Management.Server.Server.Validations.Fetchers;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations
{
    /// <summary>
    /// The fetched data: one entry per requested item, in request order, and the request-wide
    /// values.
    /// </summary>
    public class ValidationDataOut : IBatchedData<ValidationDataInfo>
    {
        public IList<ValidationDataInfo> Info { get; set; }

        public bool DriverStoreExists { get; set; }

        public bool BaseLayerDriverBundleExists { get; set; }
    }
}
