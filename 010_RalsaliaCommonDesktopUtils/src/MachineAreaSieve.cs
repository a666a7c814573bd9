/*
 * Builds a single sieve from a DesktopPolicy at construction and forwards every ISieve query to
 * it. The MachineSieveType decides which policy areas feed that sieve and how they are joined:
 * most types pass several area sieves to T.Self.CombineSieves, a few use one area alone, and
 * LocalScan intersects the unprotected area with the complement of the extra dedup area. Each area
 * sieve is created through T.Self.CreateSieve with the stored macro expander.
 */
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop;

namespace Ralsalia.Common.DesktopUtils
{
    public class MachineAreaSieve : ISieve
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof (MachineAreaSieve));
        /// <summary>
        /// Set once in the constructor; it stays null for a sieve type with no case, and every
        /// forwarded query then throws NullReferenceException.
        /// </summary>
        private ISieve tempAreaSieve;
        private IMacroExpander macroExpander;

        public MachineAreaSieve(DesktopPolicy policy, IMacroExpander macroExpander, MachineSieveType sieveType)
        {
            BuildSieves(policy, macroExpander, sieveType);
        }

        public bool IsDirectoryNotInSieve(string path)
        {
            return tempAreaSieve.IsDirectoryNotInSieve(path);
        }

        public bool IsFileNotInSieve(string path, string baseName)
        {
            return tempAreaSieve.IsFileNotInSieve(path, baseName);
        }

        public bool IsFileInExcludeList(string path, string baseName)
        {
            return tempAreaSieve.IsFileInExcludeList(path, baseName);
        }
        /// <summary>
        /// The expander is stored before any area sieve is created because CreateSieve reads the
        /// field.
        /// </summary>
        private void BuildSieves(DesktopPolicy policy, IMacroExpander macroExpander, MachineSieveType sieveType)
        {
            this.macroExpander = macroExpander;
            tempAreaSieve = CreateUnProtectedSieve(policy, sieveType);
        }

        /// <summary>
        /// Each case names the policy areas that define the sieve; the default returns null for
        /// unlisted types.
        /// </summary>
        private ISieve CreateUnProtectedSieve(DesktopPolicy policy, MachineSieveType sieveType)
        {
            switch (sieveType)
            {
                case MachineSieveType.LocalScan:
                    return CreateLocalScanSieve(policy);
                case MachineSieveType.Upload:
                    return CreateSieve(policy.UnprotectedArea);
                case MachineSieveType.RestoreServer:
                    return RestoreServerSieve(policy);
                case MachineSieveType.RestoreLocal:
                    return RestoreLocalSieve(policy);
                case MachineSieveType.SystemOnlyRestoreServer:
                    return SystemOnlyRestoreServerSieve (policy);
                case MachineSieveType.SystemOnlyRestoreLocal:
                    return SystemOnlyRestoreLocalSieve (policy);
                case MachineSieveType.DownloadBi:
                    return DownloadBiSieve(policy);
                case MachineSieveType.DownloadLayer:
                    return DownloadLayerSieve(policy);
                case MachineSieveType.Infrequent:
                    // The warning is diagnostic only; the null area is still passed on to
                    // CreateSieve.
                    if (policy.InfrequentArea == null)
                    {
                        logger.WarnFormat("policy.InfrequentArea is null!" );
                    }
                    return CreateSieve(policy.InfrequentArea);
                case MachineSieveType.StreamingPriority:
                    return CreateSieve(policy.StreamingPriorityArea);
                case MachineSieveType.RestoreUserData:
                    return CreateSieve(policy.RestoreUserDataArea);
                case MachineSieveType.HighestWins:
                    return CreateSieve(policy.BiRules.HighestWinsArea);
                case MachineSieveType.NonLinkable:
                    return NonLinkableSieve(policy);
                case MachineSieveType.AlwaysOverride:
                    return CreateAlwaysOverrideSieve(policy);
                default:
                    return null;
            }
        }

        private ISieve CreateLocalScanSieve(DesktopPolicy policy)
        {
            // The unprotected-area sieve is intersected, via T.Self, with the complement of the
            // extra dedup area sieve.
            var sieve = T.Self; 
            return sieve.IntersectSieves(new []
                { CreateSieve(policy.UnprotectedArea), T.Self.CreateComplementarySieve(CreateSieve(policy.ExtraDedupArea)) });
        }
        private ISieve DownloadBiSieve(DesktopPolicy policy)
        {
            // UserArea is optional here: when null it is left out, giving two sieves instead of
            // three.
            if(policy.UserArea == null)
            {
                return T.Self.CombineSieves(new[]{ CreateSieve(policy.UnprotectedArea), 
                CreateSieve(policy.BiRules.DoNotDownloadAsImageArea) });
            }
            
            return T.Self.CombineSieves(new[]{ CreateSieve(policy.UnprotectedArea), 
                CreateSieve(policy.BiRules.DoNotDownloadAsImageArea), CreateSieve(policy.UserArea) });
        }

        private ISieve NonLinkableSieve(DesktopPolicy policy)
        {
            // Joins the highest-wins area with the do-not-override-by-image area.
            return T.Self.CombineSieves(new[] { CreateSieve(policy.BiRules.HighestWinsArea),
                CreateSieve(policy.BiRules.DoNotOverrideByImageArea)});
        }

        private ISieve DownloadLayerSieve(DesktopPolicy policy)
        {
            // Same UserArea check as DownloadBiSieve, with the do-not-download-as-layer area added
            // in both branches.
            if(policy.UserArea == null)
            {
                return T.Self.CombineSieves(new[]{ CreateSieve(policy.UnprotectedArea), 
                CreateSieve(policy.BiRules.DoNotDownloadAsImageArea), CreateSieve(policy.BiRules.DoNotDownloadAsLayer) });
            }
            
            return T.Self.CombineSieves(new[]{ CreateSieve(policy.UnprotectedArea), 
                CreateSieve(policy.BiRules.DoNotDownloadAsImageArea), CreateSieve(policy.BiRules.DoNotDownloadAsLayer), CreateSieve(policy.UserArea) });
            
        }

        private ISieve RestoreServerSieve(DesktopPolicy policy)
        {
            // Server restore adds the unprotected area to the do-not-restore area, which
            // RestoreLocalSieve uses alone.
            return T.Self.CombineSieves(new[] {CreateSieve(policy.UnprotectedArea), CreateSieve(policy.DoNotRestoreArea)});
        }

        private ISieve RestoreLocalSieve(DesktopPolicy policy)
        {
            return CreateSieve(policy.DoNotRestoreArea);
        }

        private ISieve SystemOnlyRestoreServerSieve (DesktopPolicy policy)
        {
            // System-only restore adds UserArea to the server restore areas.
            return T.Self.CombineSieves (new[] {
                CreateSieve (policy.UnprotectedArea),
                CreateSieve (policy.DoNotRestoreArea),
                CreateSieve (policy.UserArea)
            });
        }

        private ISieve SystemOnlyRestoreLocalSieve (DesktopPolicy policy)
        {
            return T.Self.CombineSieves (new[] {
                CreateSieve (policy.DoNotRestoreArea),
                CreateSieve (policy.UserArea)
            });
        }

        private ISieve CreateAlwaysOverrideSieve(DesktopPolicy policy)
        {
            // Always-override combines its own area with the highest-wins area.
            return T.Self.CombineSieves(new[] { CreateSieve(policy.AlwaysOverrideArea), CreateSieve(policy.BiRules.HighestWinsArea) });
        }		
		
        private ISieve CreateSieve(ImageArea imageArea)
        {
            // All area sieves share the expander stored by BuildSieves.
            return T.Self.CreateSieve(imageArea, macroExpander);
        }
    }
}
