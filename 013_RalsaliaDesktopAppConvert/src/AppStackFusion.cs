/*
 * Lists the GAC assemblies found in the layer's svroot. GenerateLayerFusion first loads the
 * registry install references and the installer-referenced names into fields. It then walks the
 * four GAC folders recursively and loads each .dll or .exe to get its display name,
 * reverse-translated path and references. GetReferences reads those fields, so GenerateLayerFusion
 * must be the entry point. If loading an assembly fails, a second load method with the
 * architecture taken from the folder name is tried. If that also fails, the exception propagates
 * and ends the walk.
 */
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Ralsalia.Desktop.AppConvert
{
    public class AppStackFusion : IAppStackFusion
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof (AppStackFusion));
        /// <summary>
        /// These are lowercase c: paths; GenerateLayerFusion maps each one into svroot through
        /// PathConvert.
        /// </summary>
        private static readonly string[] gacPaths = new string[]
        {
            @"c:\windows\assembly\gac",
            @"c:\windows\assembly\gac_32",
            @"c:\windows\assembly\gac_64",
            @"c:\windows\assembly\gac_msil",
        };
        /// <summary>
        /// Keyed by lowercase display name, matching the lowercasing in GetReferences.
        /// </summary>
        private Dictionary<string, IList<FusionInstallReference>> fusionReferenceDictionary;
        private HashSet<FusionName> fusionMsiReferences;

        public IEnumerable<FusionAssemblyInfo> GenerateLayerFusion()
        {
            fusionReferenceDictionary = new FusionReferenceExtractor().GetFusionReferenceFromRegistry();
            fusionMsiReferences = new FusionInstallerReferenceExtractor().ExtractFusionsReferencedByInstaller();

            var layerFusion = new List<FusionAssemblyInfo>();
            foreach (var gacPath in gacPaths)
            {
                var path = PathConvert.PathInVirtualDiskSvrFolder(gacPath);
                GenerateFusion(path, layerFusion);
            }

            return layerFusion;
        }

        /// <summary>
        /// Recurses once per subdirectory level and appends to the shared list as it goes.
        /// </summary>
        private void GenerateFusion(string path, IList<FusionAssemblyInfo> layerFusion)
        {
            var dirEntry = T.Self.GetDirectoryEnumerable(path);
            foreach (var entryInfo in dirEntry)
            {
                var filename = PathUtils.FullPath(path, entryInfo.cFileName);
                if (FileInformation.IsDirectory(entryInfo))
                {
                    GenerateFusion(filename, layerFusion);
                }
                else
                {
                    // Lowercasing and trimming trailing spaces let names such as "X.DLL " pass the
                    // extension check.
                    var fileLoweCase = filename.ToLower().TrimEnd(' ');
                    if (fileLoweCase.EndsWith(".dll") || fileLoweCase.EndsWith(".exe"))
                    {
                        AddToFusionAssemblyInfo(filename, layerFusion);
                    }
                }
            }
        }

        /// <summary>
        /// The first failure is only traced and triggers the fallback; a failure in the fallback is
        /// logged as an error and rethrown.
        /// </summary>
        private void AddToFusionAssemblyInfo(string file, IList<FusionAssemblyInfo> layerFusion)
        {
            var needAddToFusionAssemblyInfoWithoutCheckDependency = false;
            try
            {
                UnSafeAddToFusionAssemblyInfo(file, layerFusion);
            }
            catch (Exception e)
            {
                logger.TraceFormat("failed to generate fusion assemble info for {0}, error: {1}", file, e);
                needAddToFusionAssemblyInfoWithoutCheckDependency = true;
            }

            if (needAddToFusionAssemblyInfoWithoutCheckDependency)
            {
                try
                {
                    UnSafeAddToFusionAssemblyInfoWithoudCheckDependency(file, layerFusion);
                }
                catch (Exception e)
                {
                    logger.ErrorFormat("failed to generate fusion assemble info for {0} from UnSafeAddToFusionAssemblyInfoWithoudCheckDependency, error: {1}", file, e);
                    throw;
                }
            }
        }

        /// <summary>
        /// Uses LoadFrom, and takes the processor architecture from the loaded AssemblyName.
        /// </summary>
        private void UnSafeAddToFusionAssemblyInfo(string file, IList<FusionAssemblyInfo> layerFusion)
        {
            System.Reflection.Assembly asm = System.Reflection.Assembly.LoadFrom(file);
            var name = asm.GetName();

            var path = file;
            var displayName = GetDisplayName(name);
            var info = new FusionAssemblyInfo
                           {
                               Path = T.Self.GetVssSnapshot().ReverseTranslatePath(path),
                               DisplayName = displayName,
                               References = GetReferences(displayName).ToArray()
                           };
            layerFusion.Add(info);
        }

        /// <summary>
        /// Uses LoadFile and repeats the extension check, because it can be reached for any file
        /// that failed the first attempt.
        /// </summary>
        private void UnSafeAddToFusionAssemblyInfoWithoudCheckDependency(string file, IList<FusionAssemblyInfo> layerFusion)
        {
            var fileLoweCase = file.ToLower().TrimEnd(' ');
            if (!fileLoweCase.EndsWith(".dll") && !fileLoweCase.EndsWith(".exe"))
            {
                return;
            }

            var asm = System.Reflection.Assembly.LoadFile(file);
            var name = asm.GetName();
            var displayName = GetDisplayNameWithoutCheckProcessArchitecture(name, file);
            var info = new FusionAssemblyInfo
            {
                Path = T.Self.GetVssSnapshot().ReverseTranslatePath(file),
                DisplayName = displayName,
                References = GetReferences(displayName).ToArray()
            };

            layerFusion.Add(info);
        }

        private static string GetDisplayName(AssemblyName name)
        {
            if (name.ProcessorArchitecture == ProcessorArchitecture.None)
            {
                return name.FullName;
            }
            return string.Format("{0}, processorArchitecture={1}", name.FullName, name.ProcessorArchitecture);
        }

        /// <summary>
        /// Infers the architecture from the folder: gac_32 gives x86, gac_64 gives amd64, gac_msil
        /// gives msil. A file in plain gac gets FullName alone. Unlike GetDisplayName, this writes
        /// the values in lowercase.
        /// </summary>
        private static string GetDisplayNameWithoutCheckProcessArchitecture(AssemblyName name, string file)
        {
            var fileLoweCase = file.ToLower();
            if (fileLoweCase.Contains(@"\windows\assembly\gac_32\"))
            {
                return string.Format("{0}, processorArchitecture={1}", name.FullName, "x86");
            }

            if (fileLoweCase.Contains(@"\windows\assembly\gac_64\"))
            {
                return string.Format("{0}, processorArchitecture={1}", name.FullName, "amd64");
            }

            if (fileLoweCase.Contains(@"\windows\assembly\gac_msil\"))
            {
                return string.Format("{0}, processorArchitecture={1}", name.FullName, "msil");
            }

            return name.FullName;
        }

        /// <summary>
        /// Combines the registry references stored under the lowercase name with a single MSI entry
        /// when the installer set holds that name; if neither matches, the list is empty.
        /// </summary>
        private IEnumerable<FusionInstallReference> GetReferences(string displayName)
        {
            const string msiScheme = "25df0fc1-7f97-4070-add7-4b13bbfd7cb8";
            var references = new List<FusionInstallReference>();
            string fusioNameLower = displayName.ToLower();
            if (fusionReferenceDictionary.ContainsKey(fusioNameLower))
            {
                references.AddRange(fusionReferenceDictionary[fusioNameLower]);
            }
            if (fusionMsiReferences.Contains(new FusionName(fusioNameLower)))
            {
                references.Add(new FusionInstallReference
                {
                    GuidScheme = msiScheme,
                    Identifier = "MSI",
                    NonCannonicalData = "Windows Installer"
                });
            }
            return references;
        }
    }
}
