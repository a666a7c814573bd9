namespace Ralsalia.Management.ClientLogic.Views
{
    using global::Management.ClientCommon.Domain;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.Common;

    /// <summary>
    /// A list view showing CVDs that can be configured as app layer references servers.
    /// </summary>
    public class SimpleAssignAppLayersReferenceCvdListView : SimpleAssignAppLayersCvdListView
    {
        /// <summary>
        /// Creates the domain query.
        /// </summary>
        /// <returns>The domain query that represents this list view contents</returns>
        protected override IDomainQuery<ManagementCvdInfo, PvdId> CreateDomainQuery()
        {
            // Only the source query changes here. The app layer member filter set by the parent
            // class still applies to reference CVDs.
            return SnapIn.ManagementApi(ViewEnvironment.ServerIP).CreateReferenceCvdsQuery();
        }
    }
}
