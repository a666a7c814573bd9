/*
 * Entry point that hands one ServiceMain instance to the Windows service control dispatcher.
 */
#region

using System.ServiceProcess;

#endregion

namespace Ralsalia.Desktop.Service {
    internal static class Program {
        private static void Main() {
			ServiceBase[] servicesToRun = new ServiceBase[] { new ServiceMain() };
			ServiceBase.Run(servicesToRun);
        }
    }
}
