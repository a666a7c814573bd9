// Stand-in for Microsoft.Search.Interop.CSearchCatalogManagerClass (Windows Search COM interop,
// Windows only): Reindex marks the Windows Search setup as not completed and restarts the search
// service, which then rebuilds its index from scratch.
using System;
using System.ServiceProcess;
using Microsoft.Win32;

namespace Microsoft.Search.Interop
{
    public class CSearchCatalogManagerClass
    {
        private const string SearchKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows Search";
        private const string SearchService = "WSearch";
        private static readonly TimeSpan ServiceTimeout = TimeSpan.FromMinutes(2);

        public CSearchCatalogManagerClass(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public void Reindex()
        {
            Registry.SetValue(SearchKey, "SetupCompletedSuccessfully", 0, RegistryValueKind.DWord);
            using (var service = new ServiceController(SearchService))
            {
                if (service.Status != ServiceControllerStatus.Stopped)
                {
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, ServiceTimeout);
                }
                service.Start();
            }
        }
    }
}
