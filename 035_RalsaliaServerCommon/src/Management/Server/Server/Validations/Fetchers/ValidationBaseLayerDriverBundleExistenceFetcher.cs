using System.Linq;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Fetchers
{
    /// <summary>
    /// Works on what the layer driver bundle fetcher read: the bundle exists when every entry with
    /// a desired base layer got that layer's driver bundle.
    /// </summary>
    public class ValidationBaseLayerDriverBundleExistenceFetcher : MappedDataFetcher
    {
        protected override void InternalFetch(ValidationDataIn dataToFetch, ValidationDataOut extractedData)
        {
            extractedData.BaseLayerDriverBundleExists = extractedData.Info
                .Where(x => x.AssignmentData != null && x.AssignmentData.DesiredBaseImage != null)
                .All(x => x.DesiredBaseLayerDriverBundle != null);
        }
    }
}
