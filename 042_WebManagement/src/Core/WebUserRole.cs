/*
 * Web user roles, with explicit integer values from 0 to 3.
 */
namespace Web.Management.Core
{
    public enum WebUserRole
    {
        Helpdesk = 0,
        ProtectionManager = 1,
        ImageComposer = 2,
        Admin = 3
    }
}
