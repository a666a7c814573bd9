/*
 * Supplies the reference-CVD query, taken from the current server's management API, as the domain
 * query for the shared CVD list view base.
 */
using Management.ClientCommon;
using Management.ClientCommon.Domain;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Views
{
    public class SimpleReferenceCvdListView : SimpleCvdListViewBase
    {
        protected override IDomainQuery<ManagementCvdInfo, PvdId> CreateDomainQuery()
        {
            return SnapIn.ManagementApi(ViewEnvironment.ServerIP).CreateReferenceCvdsQuery();
        }
    }
}
