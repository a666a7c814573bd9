/*
 * Lists all CVDs when the user has the ViewCvds permission on the current server; without that
 * permission the query falls back to whatever the base CVD list view builds.
 */
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.SerializedObjects;
using Management.ClientCommon;
using Management.ClientCommon.Domain;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Views
{
    /// <summary>
    /// All cvds view
    /// </summary>
    public class SimpleAllCvdsListView : SimpleCvdListView
    {
        protected override IDomainQuery<ManagementCvdInfo, PvdId> CreateDomainQuery()
        {
            if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.ViewCvds))
            {
                return SnapIn.ManagementApi(ViewEnvironment.ServerIP).CreateAllCvdsQuery();
            }
            else
            {
                return base.CreateDomainQuery();
            }
        }
    }
}
