/*
 * Lists the assemblies in the .NET global assembly cache through the fusion API. For each one it
 * records the fully qualified display name, the file path, and the install references read from
 * the registry. The constructor creates the GAC enumerator and the assembly cache, and picks the
 * registry prefixes by pointer size. Go then pulls assemblies one at a time while the enumerator
 * returns 0, throttling I/O before each one and checking the quit event after each. References
 * come from two roots, Fusion\References and .NETFramework\Fusion\References, and are joined in
 * that order.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// Perform a 'gac' ("global assembly cache") census.
    /// </summary>
    /// <remarks>
    /// In short, we enumerate all .NET assemblies that are stored in the gac.
    /// We also get the references to these assemblies. This will allow us to 
    /// check for the validity of the gac in the future.
    /// </remarks>
    public class GacCensus
    {
        /// <summary>
        /// Passed as the flags argument to both GetNextAssembly and QueryAssemblyInfo; these
        /// reserved arguments take zero.
        /// </summary>
        private const uint reservedFlags = (uint)0;
        /// <summary>
        /// Taken when the object is built and used once per assembly, before its display name, path
        /// and references are read.
        /// </summary>
        private IThrottler throttler = T.Self.GetThrottler();
        private IFusionApi fusionApi;
        private IAssemblyEnum assemblyEnum;
        private IAssemblyCache assemblyCache;
        private readonly IntPtr reservedZero = IntPtr.Zero;

        private GacCensus()
        {
            fusionApi = T.Self.CreateFusionApi();
            assemblyEnum = fusionApi.CreateAssemblyEnum(ASM_CACHE_FLAGS.ASM_CACHE_GAC);
            assemblyCache = fusionApi.CreateAssemblyCache();
            // An 8-byte pointer means a 64-bit process, so both reference roots are read under
            // Wow6432Node; otherwise the plain SOFTWARE paths are used. Each prefix ends in a
            // backslash so the display name can be appended directly.
            if (T.Self.SizeOfPointer() == 8)
            {
                fusionReferencesPrefix = @"Software\Wow6432Node\Microsoft\Fusion\References\";
                nativeFusionReferencesPrefix = @"Software\Wow6432Node\Microsoft\.NETFramework\Fusion\References\";
            }
            else
            {
                fusionReferencesPrefix = @"SOFTWARE\Microsoft\Fusion\References\";
                nativeFusionReferencesPrefix = @"SOFTWARE\Microsoft\.NETFramework\Fusion\References\";
            }
        }

        /// <summary>
        /// Enumerate all gac assemblies.
        /// </summary>
        /// <returns>Information describing each gac assembly.</returns>
        public static List<FusionAssemblyInfo> EnumerateGacAssemblies()
        {
            // Each call builds a fresh instance, so the enumerator starts at the first assembly
            // every time.
            return new GacCensus().Go();
        }

        private string fusionReferencesPrefix;
        private string nativeFusionReferencesPrefix;

        // Perform the gac census.
        public List<FusionAssemblyInfo> Go()
        {
            List<FusionAssemblyInfo> assemblies = new List<FusionAssemblyInfo>();
            IAssemblyName assemblyName;
            // The loop continues only while GetNextAssembly returns 0; any other result ends it
            // and returns what has been collected so far.
            while (GetNextAssembly(out assemblyName))
            {
                assemblies.Add(GetAssemblyInfo(assemblyName));
                T.Self.GetQuitEvent().CheckQuitEvent();
            }

            return assemblies;
        }

        private bool GetNextAssembly(out IAssemblyName assemblyName)
        {
            return assemblyEnum.GetNextAssembly(reservedZero, out assemblyName, reservedFlags) == 0;
        }

        private FusionAssemblyInfo GetAssemblyInfo(IAssemblyName assemblyName)
        {
            throttler.ThrottleIo();
            // The buffer holds 32768 characters, and insz passes that capacity in. The display
            // name includes version, culture, public key token and processor architecture, so
            // builds that differ only in architecture get distinct names. That name is then the
            // key for both the path query and the references lookup.
            StringBuilder displayNameBuilder = new StringBuilder(32768);
            uint insz = (uint)displayNameBuilder.Capacity;
            assemblyName.GetDisplayName(displayNameBuilder, ref insz, FullySpecifiedStrongNameFlags());

            FusionAssemblyInfo info = new FusionAssemblyInfo();
            info.DisplayName = displayNameBuilder.ToString();
            info.Path = GetAssemblyPath(info.DisplayName);
            info.References = GetInstallReferences(info.DisplayName);
            return info;
        }

        private ASM_DISPLAY_FLAGS FullySpecifiedStrongNameFlags()
        {
            return ASM_DISPLAY_FLAGS.ASM_DISPLAYF_VERSION
                | ASM_DISPLAY_FLAGS.ASM_DISPLAYF_CULTURE
                | ASM_DISPLAY_FLAGS.ASM_DISPLAYF_PUBLIC_KEY_TOKEN
                | ASM_DISPLAY_FLAGS.ASM_DISPLAYF_PROCESSORARCHITECTURE;
        }

        private string GetAssemblyPath(string displayName)
        {
            ASSEMBLY_INFO assemblyInfo = new ASSEMBLY_INFO();
            // cbAssemblyInfo must hold the struct size before the call. cchBuf counts characters
            // while AllocHGlobal takes bytes, hence 32768 * 2 for UTF-16.
            assemblyInfo.cbAssemblyInfo = (uint)Marshal.SizeOf((object)assemblyInfo);
            assemblyInfo.cchBuf = 32768u;
            assemblyInfo.pszCurrentAssemblyPathBuf = T.Self.AllocHGlobal(32768 * 2);

            try
            {
                assemblyCache.QueryAssemblyInfo(reservedFlags, displayName, ref assemblyInfo);
                return Marshal.PtrToStringUni(assemblyInfo.pszCurrentAssemblyPathBuf);
            }
            finally
            {
                // The unmanaged buffer is released in finally, whether QueryAssemblyInfo throws or
                // the string has already been copied out.
                T.Self.FreeHGlobal(assemblyInfo.pszCurrentAssemblyPathBuf);
            }
        }

        private FusionInstallReference[] GetInstallReferences(string displayName)
        {
            string fullFusionReferencesPrefix = string.Format(@"{0}{1}", fusionReferencesPrefix, displayName);
            string nativeFullFusionReferencesPrefix = string.Format(@"{0}{1}", nativeFusionReferencesPrefix, displayName);

            List<FusionInstallReference> result = new List<FusionInstallReference>();
            GetInstallReferences(fullFusionReferencesPrefix, result);
            GetInstallReferences(nativeFullFusionReferencesPrefix, result);

            return result.ToArray();
        }

        private void GetInstallReferences(string keyPath, List<FusionInstallReference> result)
        {
            // A key that can't be opened adds nothing, so an assembly with no references gets an
            // empty array, not null.
            using (INativeKey referenceKey = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, keyPath, Win32Defs.RegSAM.AllAccess))
            {
                if (referenceKey != null)
                {
                    GetInstallReferences(referenceKey, result);
                }
            }
        }

        private void GetInstallReferences(INativeKey referenceKey, List<FusionInstallReference> result)
        {
            // Each subkey names a scheme, and each value under it is one reference: the value name
            // is the identifier and its string data is the non-canonical data.
            string[] schemeNames = referenceKey.GetSubKeyNames();
            foreach (string schemeName in schemeNames)
            {
                using (INativeKey schemeKey = referenceKey.OpenSubKey(schemeName, Win32Defs.RegSAM.AllAccess))
                {
                    string[] valueNames = schemeKey.GetValueNames();
                    foreach (string valueName in valueNames)
                    {
                        string value = NativeRegistryValue.AsString(schemeKey.GetValue(valueName));
                        result.Add(CreateReference(schemeName, valueName, value));
                    }
                }
            }
        }

        private static FusionInstallReference CreateReference(string scheme, string id, string nonCanonical)
        {
            FusionInstallReference reference = new FusionInstallReference();
            reference.GuidScheme = Undecorate(scheme);
            reference.Identifier = id;
            reference.NonCannonicalData = nonCanonical;
            return reference;
        }

        /// <summary>
        /// Drops the first and last character whatever they are, so "{abc}" becomes "abc".
        /// </summary>
        private static string Undecorate(string guidWithBraces)
        {
            return guidWithBraces.Substring(1, guidWithBraces.Length - 2);
        }
    }
}
