using System.ServiceProcess;

namespace MirageCEIPService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
			{
				new MirageCEIPService()
			};
			// Blocks until the service stops. The Service Control Manager is expected to launch
			// this process.
			ServiceBase.Run(ServicesToRun);
        }
    }
}
