/*
 * At startup, re-registers in the assembly cache the assemblies listed in the serialized fusion
 * database files, skipping those already recorded as installed. The volatile configuration value
 * NeedFusionMerge gates the work. If it is empty, nothing happens. If it is "None", nothing counts
 * as already installed. Otherwise it is the path of an XML list whose assemblies' identity strings
 * fill installedAssemblies. Each file in the fusion database folder is then deserialized, and each
 * assembly and reference pair whose identity is not in that set is added to it and installed.
 * FusionShim.SetNeedFusion is called once every file has been handled.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;

namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// Intercept Startup we the aims of registering assemblies to the assembly cache.
    /// 
    /// During BI servicing - we merge the Fusion assembly database at the end of servicing. This means we lose 
    /// the assemblies that we've copied.
    /// We also cannot do this in earlier then at startup time.
    /// 
    /// Therefore we created this shim that only runs during the merge phase and takes into account the current loaded DB so it shims only needed assemblies.
    /// </summary>
    public class FusionShimStartup
    {
        public static readonly ILogger logger = LogFactory.GetLogger(typeof(FusionShimStartup));

        private IWin32FileSystem win32FileSystem = T.Self.GetWin32FileSystem();
        /// <summary>
        /// Both the folder listing and the current-database object are logged under this subfolder.
        /// </summary>
        private readonly string LogbookSubfolder = typeof(FusionShim).Name;

        private IAssemblyCache assemblyCache;
        private IFusionApi fusionApi = T.Self.CreateFusionApi();
        /// <summary>
        /// Identity strings already present, filled by LoadNeedFusionConfigValue. DoStartup must
        /// call that method before anything reads this set. New identities are added as they are
        /// installed, so a duplicate across files is installed once.
        /// </summary>
        private HashSet<string> installedAssemblies;
        private string fusionDatabaseDir;
        private IStartupReport startupReport;

        public FusionShimStartup(IStartupReport startupReport)
        {
            this.startupReport = startupReport;
            // Resolved once, and used for both enumeration and the full paths of the files.
            fusionDatabaseDir = FusionDatabaseDir();
        }

        public void DoStartup()
        {
            if (!LoadNeedFusionConfigValue())
            {
                logger.DebugFormat("Don't need to do fusion merge (config value not set).");
                return;
            }
            // Runs only after the config check has set installedAssemblies.
            InstallMissingAssemblies();
        }
        
        private void InstallMissingAssemblies()
        {
            assemblyCache = fusionApi.CreateAssemblyCache();
            T.Self.LogFolder(LogbookSubfolder, fusionDatabaseDir, "fusion_");

            foreach (Win32Defs.FileSystemEntryInfo fusionFile in GetFusionFiles())
            {
                InstallMissingEntries(fusionFile.cFileName);
            }
            // Called after the loop, with an empty value for "software".
            FusionShim.SetNeedFusion("software", "");
            logger.Debug("Finished installing missing assemblies.");
        }

        private IEnumerable<Win32Defs.FileSystemEntryInfo> GetFusionFiles()
        {
            return T.Self.GetDirectoryEnumerable(fusionDatabaseDir, "*");
        }

        private bool LoadNeedFusionConfigValue()
        {
            // The empty string is the default when the value is absent, which makes a missing
            // value mean that no merge is needed.
            string needFusion = T.Self.GetVolatileConfiguration().GetStringValue("NeedFusionMerge", "");
            if (String.IsNullOrEmpty(needFusion))
            {
                return false;
            }
            if (String.Equals(needFusion, "None"))
            {
                logger.TraceFormat("No assemblies to ignore");
                installedAssemblies = new HashSet<string>();
            }
            else
            {
                // Here the config value is treated as a file path, not as a flag.
                installedAssemblies = InstalledAssembliesIds(needFusion);
                logger.TraceFormat("Installed assemblies to ignore: {0}", installedAssemblies);
            }
            return true;
        }

        private void InstallMissingEntries(string fileName)
        {
            string fullName = PathUtils.FullPath(fusionDatabaseDir, fileName);
            // Every file in the folder is expected to deserialize as a list of FusionAssemblyInfo.
            List<FusionAssemblyInfo> assembliesList = T.Self.XmlDeserializeObject<List<FusionAssemblyInfo>>(fullName);
            foreach (FusionAssemblyInfo assembly in assembliesList)
            {
                InstallMissingEntries(assembly);
            }
        }

        private void InstallMissingEntries(FusionAssemblyInfo assembly)
        {
            // An assembly with no references is still installed once, with a null reference.
            if (assembly.References == null || assembly.References.Length == 0)
            {
                FusionInstallReference emptyReference = null;
                InstallAssemblyIfNeeded(assembly, emptyReference);
            }
            else
            {
                foreach (FusionInstallReference reference in assembly.References)
                {
                    InstallAssemblyIfNeeded(assembly, reference);
                }
            }
        }

        private void InstallAssemblyIfNeeded(FusionAssemblyInfo assembly, FusionInstallReference reference)
        {
            // A listed assembly whose file is gone is skipped before any identity is recorded.
            if (!win32FileSystem.FileExists(assembly.Path))
            {
                logger.DebugFormat("Skipping installation of assembly {0} - file doesn't exist.", assembly.Path);
                return;
            }
            // An MSI-scheme reference becomes null, so its identity collapses to the bare assembly
            // identity. For references [MSI, R] the identities are "Name: N, Path: P" and that
            // string followed by "Reference: " and R's string form. The first is skipped if the
            // current database lists N at P at all.
            reference = PurgeMsiReference(reference);
            string assemblyId = AssemblyReferenceId(assembly, reference);
            if (installedAssemblies.Contains(assemblyId))
            {
                logger.TraceFormat("BI installed assemblies already contains assembly: {0}", assemblyId);
                return;
            }
            // The identity is added before the install attempt, so a failed install is not retried
            // for the same identity.
            installedAssemblies.Add(assemblyId);
            SafeInstallAssembly(assembly.Path, reference);
        }

        private FusionInstallReference PurgeMsiReference(FusionInstallReference reference)
        {
            if (reference == null)
            {
                return null;
            }
            // A GuidScheme that is not a valid GUID throws here, outside the install's try block.
            Guid referenceScheme = new Guid(reference.GuidScheme);
            return referenceScheme == FusionApi.FusionRefcountMsiGuid ? null : reference;
        }

        public HashSet<string> AssemblyReferenceIds(FusionAssemblyInfo info)
        {
            // Always includes the bare identity, so any assembly in the current database matches a
            // null or purged reference.
            var result = new HashSet<string>(new[] { AssemblyId(info) });
            if (info.References != null)
            {
                foreach (FusionInstallReference reference in info.References)
                {
                    result.Add(AssemblyReferenceId(info, reference));
                }
            }
            return result;
        }

        private string AssemblyId(FusionAssemblyInfo info)
        {
            return AssemblyReferenceId(info, null);
        }

        private string AssemblyReferenceId(FusionAssemblyInfo info, FusionInstallReference installRef)
        {
            string baseName = String.Format("Name: {0}, Path: {1}", info.DisplayName, info.Path);
            if (installRef != null)
            {
                // The reference's string form is appended with no separator, so identities match
                // only if that string form is stable.
                baseName += String.Format("Reference: {0}", installRef);
            }
            return baseName;
        }

        private HashSet<string> InstalledAssembliesIds(string fusionDbPath)
        {
            var result = new HashSet<string>();
            List<FusionAssemblyInfo> biAssemblies = T.Self.XmlDeserializeObject<List<FusionAssemblyInfo>>(fusionDbPath);
            T.Self.LogObject<List<FusionAssemblyInfo>>(LogbookSubfolder, biAssemblies, "fusion_Current");
            foreach (FusionAssemblyInfo bi in biAssemblies)
            {
                // Each current assembly contributes its bare identity plus one identity per
                // reference.
                result.UnionWith(AssemblyReferenceIds(bi));
            }
            return result;
        }

        private void SafeInstallAssembly(string path, FusionInstallReference installReference)
        {
            try
            {
                logger.DebugFormat("Installing assembly {0} with reference {1}.", path, installReference);
                // A flags argument of zero, and a null converted reference installs with no
                // reference.
                assemblyCache.InstallAssembly(0, path, ConvertReference(installReference));
            }
            catch (Exception e)
            {
                // Failures are logged as warnings and do not stop the remaining installs.
                logger.WarnFormat("Failed to install assembly: {0}, reference: {1}, message: {2}", path, installReference, e.Message);
            }
        }

        private FUSION_INSTALL_REFERENCE ConvertReference(FusionInstallReference reference)
        {
            if (reference == null)
            {
                return null;
            }
            FUSION_INSTALL_REFERENCE result = new FUSION_INSTALL_REFERENCE()
            {
                guidScheme = new Guid(reference.GuidScheme),
                szIdentifier = reference.Identifier,
                szNonCannonicalData = reference.NonCannonicalData,
                dwFlags = 0,
                cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(FUSION_INSTALL_REFERENCE))
            };
            return result;
        }

        private static string FusionDatabaseDir()
        {
            return T.Self.GetPathLore().GetPath(SpecialPath.FusionDatabaseDir);
        }
    }
}
