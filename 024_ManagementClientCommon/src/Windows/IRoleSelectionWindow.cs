using System.Collections.Generic;

using Ralsalia.Management.Common;

namespace Management.ClientCommon.Windows
{
    /// <summary>
    ///   Implies the contract between a window and the presenter
    /// associated to the following window. Presenter pattern.
    /// IRoleSelectionWindow        
    /// </summary>
    public interface IRoleSelectionWindow :IManagementWindow
    {
        /// <summary>
        /// Default Role value.
        /// </summary>
        RoleInfo SelectedRole
        {
            // Read-only from the presenter's side; it reflects the user's current choice.
            get;
        }

        /// <summary>
        /// List containing all the roles.
        /// </summary>
        IList<RoleInfo> Roles
        {
            // Write-only: the presenter supplies the choices, and the only value it reads back is
            // SelectedRole.
            set;
        }
    }

}
