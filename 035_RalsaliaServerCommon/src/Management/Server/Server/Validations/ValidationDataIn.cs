using System.Collections.Generic;
using Ralsalia.Server.Common.Management.Server.Server.Validations.Fetchers;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations
{
    /// <summary>
    /// The items to validate, with the settings that apply to the whole request.
    /// </summary>
    public class ValidationDataIn : IBatchedData<ValidationRequestInfo>
    {
        public IList<ValidationRequestInfo> Info { get; set; }

        /// <summary>
        /// Passed to the layer fetcher, which then ignores the CVDs' current app layers.
        /// </summary>
        public bool IgnorePreviousAppLayers { get; set; }

        public bool DownloadOnlyAssignment { get; set; }
    }
}
