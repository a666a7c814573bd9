using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;

namespace Ralsalia.Desktop.AppConvert
{
    /// <summary>
    /// Reads the install references of the layer's global assembly cache assemblies from the
    /// layer's software hive in the svroot. Under each references key, a subkey per assembly display
    /// name holds a subkey per reference scheme ("{guid}"), whose values are the references: the
    /// value name is the identifier, its data the non-canonical data.
    /// </summary>
    public class FusionReferenceExtractor
    {
        private static readonly string[] referencesKeys =
        {
            @"Microsoft\Fusion\References",
            @"Microsoft\.NETFramework\Fusion\References",
            @"Wow6432Node\Microsoft\Fusion\References",
            @"Wow6432Node\Microsoft\.NETFramework\Fusion\References",
        };

        /// <summary>
        /// Keys are lowercase display names, as AppStackFusion looks them up.
        /// </summary>
        public Dictionary<string, IList<FusionInstallReference>> GetFusionReferenceFromRegistry()
        {
            var result = new Dictionary<string, IList<FusionInstallReference>>();
            string hiveKeyName = "FusionReferencesForMirageCapture" + PathConvert.Unique;
            using (T.Self.CreateLoadedHive(hiveKeyName, PathConvert.PathInVirtualDiskSvrFolder(@"c:\windows\system32\config\software")))
            {
                foreach (var referencesKey in referencesKeys)
                {
                    using (var references = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, PathUtils.FullPath(hiveKeyName, referencesKey), Win32Defs.RegSAM.Read))
                    {
                        // A layer without this key has no references under it.
                        if (references == null)
                        {
                            continue;
                        }
                        foreach (var displayName in references.GetSubKeyNames())
                        {
                            IList<FusionInstallReference> list;
                            if (!result.TryGetValue(displayName.ToLower(), out list))
                            {
                                list = new List<FusionInstallReference>();
                                result.Add(displayName.ToLower(), list);
                            }
                            using (var assemblyKey = references.OpenSubKey(displayName, Win32Defs.RegSAM.Read))
                            {
                                AddReferences(assemblyKey, list);
                            }
                        }
                    }
                }
            }
            return result;
        }

        private static void AddReferences(INativeKey assemblyKey, IList<FusionInstallReference> list)
        {
            foreach (var scheme in assemblyKey.GetSubKeyNames())
            {
                using (var schemeKey = assemblyKey.OpenSubKey(scheme, Win32Defs.RegSAM.Read))
                {
                    foreach (var identifier in schemeKey.GetValueNames())
                    {
                        list.Add(new FusionInstallReference
                        {
                            GuidScheme = scheme.Trim('{', '}'),
                            Identifier = identifier,
                            NonCannonicalData = NativeRegistryValue.AsString(schemeKey.GetValue(identifier)),
                        });
                    }
                }
            }
        }
    }
}
