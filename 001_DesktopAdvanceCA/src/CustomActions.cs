/*
 * Custom action entry point that logs its start and hands the installer session to MsiGleamerer.
 */
using Microsoft.Deployment.WindowsInstaller;

namespace Desktop.AdvanceCA
{
    public class CustomActions
    {
        [CustomAction]
        public static ActionResult FixMirageInMsiDb(Session session)
        {
            session.Log("Starting FixMirageInMsiDb");
            return new MsiGleamerer(session).Go();
        }
    }
}
