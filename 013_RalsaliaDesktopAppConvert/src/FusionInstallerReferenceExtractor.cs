using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;

namespace Ralsalia.Desktop.AppConvert
{
    /// <summary>
    /// The global assemblies that Windows Installer installed in the layer: the value names of the
    /// installer's global assemblies key in the layer's software hive in the svroot.
    /// </summary>
    public class FusionInstallerReferenceExtractor
    {
        public HashSet<FusionName> ExtractFusionsReferencedByInstaller()
        {
            var result = new HashSet<FusionName>();
            string hiveKeyName = "FusionInstallerForMirageCapture" + PathConvert.Unique;
            using (T.Self.CreateLoadedHive(hiveKeyName, PathConvert.PathInVirtualDiskSvrFolder(@"c:\windows\system32\config\software")))
            using (var global = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, PathUtils.FullPath(hiveKeyName, @"Classes\Installer\Assemblies\Global"), Win32Defs.RegSAM.Read))
            {
                // A layer that installed no global assembly through the installer has no such key.
                if (global != null)
                {
                    foreach (var name in global.GetValueNames())
                    {
                        result.Add(new FusionName(name));
                    }
                }
            }
            return result;
        }
    }
}
