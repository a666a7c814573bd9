using System.Security.Principal;

namespace Ralsalia.Desktop.Notification
{
    /// <summary>
    /// Whether the current user may run tools as an administrator.
    /// </summary>
    public class AdminPotential
    {
        public static bool CanBeAdmin()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
    }
}
