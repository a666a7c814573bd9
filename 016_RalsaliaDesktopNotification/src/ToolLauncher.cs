/*
 * Starts a helper executable from the running program's own directory, optionally elevated.
 * StartTool builds the path, enables shell execution and, on Vista or later when admin rights are
 * requested, sets the runas verb. It then starts the process and disposes the returned handle
 * without waiting. SafeStartTool wraps this and shows any exception's message in an error dialog.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Notification {
    public class ToolLauncher {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ToolLauncher));

        private static string GetToolPath(string tool) {
            string myExecutable = T.Self.MyExecutablePath();
            string myDir = PathUtils.DirName(myExecutable);
            return PathUtils.FullPath(myDir, tool);
        }

        public static void StartTool(string tool, bool shouldAsAdmin) {
            string toolPath = GetToolPath(tool);
            // UseShellExecute must be true for the runas verb to bring up an elevation prompt.
            ProcessStartInfo startInfo = new ProcessStartInfo(toolPath) {
                UseShellExecute = true
            };

            if(IsWinVistaOrLater() && shouldAsAdmin) {
                startInfo.Verb = "runas";
            }
            logger.InfoFormat("Starting tool: {0} verb: {1}", startInfo.FileName, startInfo.Verb);
            ExecuteTool(startInfo);
        }

        private static void ExecuteTool(ProcessStartInfo startInfo) {
            // Disposing only releases the Process handle; the started tool keeps running.
            using(Process.Start(startInfo)) {
                logger.VerboseFormat("Tool executed. Resources releases");
            }
        }

        public static void SafeStartTool(string tool, bool shouldAsAdmin) {
            try {
                StartTool(tool, shouldAsAdmin);
            } catch(Exception e) {
                MessageBox.Show(string.Format(NotifyResources.CantStartToolFormat, e.Message), Brand.GetBrandedProductName(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static bool IsWinVistaOrLater() {
            return OsVersionUtils.IsVistaOrLaterAnyBitness(Environment.OSVersion);
        }
    }
}
