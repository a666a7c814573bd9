using Management.ClientCommon.Windows;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Management.Wpf.Windows
{
    /// <summary>
    /// The add role dialog filled with an existing role, whose id the commit updates.
    /// </summary>
    public class EditRoleWindow : Ralsalia.Management.Wpf.AddRoleWindow, IEditRoleWindow
    {
        private readonly RoleInfo roleInfo;

        public EditRoleWindow(RoleInfo roleInfo)
        {
            this.roleInfo = roleInfo;
            RoleName = roleInfo.Name;
            RoleDescription = roleInfo.Description;
        }

        public RoleId RoleId
        {
            get { return roleInfo.RoleId; }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            Title = ManagementStrings.EditRole();
            MirageResourceDictionary.SetWindowTitle(GetTemplateChild, ManagementStrings.EditRole());
            MirageResourceDictionary.SetDescription(GetTemplateChild, ManagementStrings.EditRole());
        }
    }
}
