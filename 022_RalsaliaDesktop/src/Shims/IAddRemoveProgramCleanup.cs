/*
 * Three cleanup calls with one shared signature, a product id and an upgrade code, aimed at
 * installer, uninstall and WOW64 uninstall keys.
 */
using Microsoft.Win32;
using Ralsalia.Common;

namespace Ralsalia.Desktop.Shims
{
    public interface IAddRemoveProgramCleanup
    {
        void CleanInstallerKey(string productId, string upgradeCode);        
        void CleanUninstallKey(string productId, string upgradeCode);
        void CleanUninstallKeyWow64(string productId, string upgradeCode);        
    }
}
