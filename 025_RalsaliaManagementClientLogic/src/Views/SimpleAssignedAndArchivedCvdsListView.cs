namespace Ralsalia.Management.ClientLogic.Views
{
    using global::Management.ClientCommon.Domain;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.Common;

    /// <summary>
    /// A <see cref="SimpleCvdListView"/> which is used for displaying only the archived and assigned cvds
    /// </summary>
    internal class SimpleAssignedAndArchivedCvdsListView : SimpleCvdListViewBase
    {
        /// <summary>
        /// Creates the domain query.
        /// </summary>
        /// <returns>The domain query that represents this list view contents</returns>
        protected override IDomainQuery<ManagementCvdInfo, PvdId> CreateDomainQuery()
        {
            // This view takes the base class columns and sorting but sets no application filter,
            // so the server query alone decides which rows appear.
            return SnapIn.ManagementApi(ViewEnvironment.ServerIP).CreateAssigndAndArchivedCVDsQuery();
        }
    }
}
