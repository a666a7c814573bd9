using System.Runtime.InteropServices;
using Ralsalia.Common.Logger;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Waits until plug and play has no device installation pending (cfgmgr32).
    /// </summary>
    public static class PnpSedative
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(PnpSedative));
        private const uint INFINITE = 0xFFFFFFFF;
        private const uint WAIT_OBJECT_0 = 0;

        public static void WaitForPnpRelaxation()
        {
            uint result = CMP_WaitNoPendingInstallEvents(INFINITE);
            if (result != WAIT_OBJECT_0)
            {
                logger.WarnFormat("Waiting for pending device installations ended with {0}", result);
            }
        }

        [DllImport("cfgmgr32.dll")]
        private static extern uint CMP_WaitNoPendingInstallEvents(uint timeOut);
    }
}
