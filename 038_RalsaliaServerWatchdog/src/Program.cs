/*
 * Entry point: hands one ServiceMain instance to the Windows service control manager, which runs
 * it.
 */
using System.ServiceProcess;

namespace Ralsalia.Server.Watchdog
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
            { 
                new ServiceMain() 
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
