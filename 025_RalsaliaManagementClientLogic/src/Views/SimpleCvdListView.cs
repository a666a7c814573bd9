namespace Ralsalia.Management.ClientLogic.Views
{
    using global::Management.ClientCommon.Domain;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.Common;

    /// <summary>
    /// A list view showing a list of CVDs
    /// </summary>
    public class SimpleCvdListView : SimpleCvdListViewBase
    {
        /// <summary>
        /// Creates the domain query.
        /// </summary>
        /// <returns>The domain query that represents this list view contents</returns>
        protected override IDomainQuery<ManagementCvdInfo, PvdId> CreateDomainQuery()
        {
            // Each subclass swaps only the server query. Filters and default columns come from the
            // base class.
            return SnapIn.ManagementApi(this.ViewEnvironment.ServerIP).CreateCVDsQuery();
        }
    }
}
