/*
 * Walks a streaming manifest and narrows the content of selected file nodes to the Data flag
 * alone. The constructor gathers what the checks need: signatures of files in the full local
 * manifest, the boot and login dynamic minimal sets, a sieve over the static minimal set, a
 * highest-wins predicate, the installed package path and the wallpaper paths. Select returns the
 * manifest untouched when streaming is off or either required minimal set is missing. Otherwise it
 * hands ManifestNodeEnter to Self.ModifyManifest, which changes a node only when none of its
 * exclusion checks matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Desktop.Common;
using static Ralsalia.Desktop.T;

namespace Ralsalia.Desktop.Service
{
    public class PrefetchSelector
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof(PrefetchSelector));

        private IContainer container = Self.GetContainer();

        private ISieve staticMinimalSetSieve;
        private HashSet<string> bootMinimalHashSet;
        private HashSet<string> loginMinimalHashSet;
        private IHardLinkSteward steward;
        private IStreamingManifest manifest;
        private IGofer gofer;
        private ISievePredicate highestWinsPredicate;
        /// <summary>
        /// Data signatures of every file in the full local manifest. A manifest file whose
        /// signature appears here is left unchanged by ManifestNodeEnter.
        /// </summary>
        private HashSet<Signature> localManifestSignaturesHashSet;

        private string mirageMsiLocation;
        private string[] wallpapersPaths;

        public PrefetchSelector(IMacroExpander macroExpander, IHardLinkSteward steward, IStreamingManifest manifest)
        {
            this.steward = steward;
            this.manifest = manifest;
            localManifestSignaturesHashSet = new HashSet<Signature>();
            // Fills localManifestSignaturesHashSet through CollectSignatureForNode before any
            // check can use it.
            Self.VisitManifest(Self.GetLocalManifestMolder().FullLocalManifest, CollectSignatureForNode);
            gofer = container.Gofer;

            var bootMinimalSet = gofer.GetDynamicMinimalSet();
            var loginMinimalSet = GetLoginMinimalSet();
            var staticMinimalSet = gofer.GetMinimalSet();

            CreateMinimalSetSieve(staticMinimalSet, macroExpander);
            bootMinimalHashSet = CreateMinimalSetHashSet(bootMinimalSet);
            loginMinimalHashSet = CreateMinimalSetHashSet(loginMinimalSet);

            highestWinsPredicate = Self.CreateSievePredicate(macroExpander, MachineSieveType.HighestWins, container.Policy);

            InitializeMsiLocation();

            InitializeWallpapers(macroExpander);
        }

        private void InitializeWallpapers(IMacroExpander macroExpander)
        {
            wallpapersPaths = macroExpander.Expand("wallpapers");
        }

        /// <summary>
        /// Any failure reading the installed package location is logged and leaves the location
        /// null. IsMirageInstallationMsi then treats that null as matching no path.
        /// </summary>
        private void InitializeMsiLocation()
        {
            try
            {
                var installationDetails = new InstallationDetails("software");
                mirageMsiLocation = installationDetails.LocalPackage;
            }
            catch (Exception ex)
            {
                logger.WarnFormat("Failed to extract Mirage MSI location {0}", ex);
                mirageMsiLocation = null;
            }
        }
        
        private bool PrefetchEfsOnRestoreUserData
        {
            get { return Self.GetConfiguration().GetConfigBool("prefetchEfsOnRestoreUserData"); }
        }

        /// <summary>
        /// Read from configuration on every access, so each size check sees the current value.
        /// </summary>
        private long StreamingSizeThreshold
        {
            get { return Self.GetConfiguration().GetConfigInt("streamingFileSizeThreshold"); }
        }

        private DynamicMinimalSet GetLoginMinimalSet()
        {
            return gofer.GetCvdObject<DynamicMinimalSet>("loginMinimalSet.xml");
        }

        private void CreateMinimalSetSieve(ImageArea staticMinimalSet, IMacroExpander macroExpander)
        {
            if (staticMinimalSet == null)
            {
                staticMinimalSetSieve = null;
                return;
            }

            staticMinimalSetSieve = Self.CreateSieve(staticMinimalSet, macroExpander);
        }

        /// <summary>
        /// Returns null when the set or its item list is missing. Otherwise, paths in the set
        /// compare case-insensitively.
        /// </summary>
        private HashSet<string> CreateMinimalSetHashSet(DynamicMinimalSet minimalSet)
        {
            if (minimalSet != null && minimalSet.Items != null)
            {
                return new HashSet<string>(minimalSet.Items, StringComparer.OrdinalIgnoreCase);
            }
            return null;
        }

        public IStreamingManifest Select()
        {
            if (!Self.GetConfiguration().GetConfigBool("streamingEnabled"))
            {
                logger.InfoFormat("Streaming disabled, not streaming anything.");
                return manifest;
            }

            // ManifestNodeEnter uses bootMinimalHashSet and staticMinimalSetSieve without null
            // checks, so these two guards must stay ahead of the visit.
            if (bootMinimalHashSet == null)
            {
                logger.InfoFormat("No dynamic minimal set, not streaming anything.");
                return manifest;
            }

            if (staticMinimalSetSieve == null)
            {
                logger.InfoFormat("No static minimal set, not streaming anything.");
                return manifest;
            }

            logger.VerboseFormat("Visiting manifest...");

            return Self.ModifyManifest(manifest, ManifestNodeEnter);
        }

        /// <summary>
        /// The checks short-circuit left to right, and their order matters. IsNonFileNode comes
        /// first because IsInLocalManifest and IsLowerThanSizeThresold cast the node to FileEntry.
        /// </summary>
        public void ManifestNodeEnter(ManifestNode node)
        {
            if (IsNonFileNode(node) ||
                IsInLocalManifest(node) ||
                IsDeleteOperation(node) ||
                IsNonDataContent(node) ||
                IsOfflineAttributeOn(node) ||
                IsInBootMinimalSet(node) ||
                IsInLoginMinimalSet(node) ||
                IsInStaticMinimalSet(node) ||
                IsLowerThanSizeThresold(node) ||
                IsInHardLinkGroup(node) ||
                IsInHighestWins(node) ||
                IsMirageInstallationMsi(node) ||
                IsEncryptedInRestoreUser(node) ||
                IsUserWallpaperFile(node))
            {
                return;
            }
            // The assignment replaces the whole flag value, so any other content flags the node
            // carried are dropped and only Data remains.
            node.Content = ManifestContent.Data;
        }

        private bool IsUserWallpaperFile(ManifestNode node)
        {
            if (string.IsNullOrEmpty(node.Path))
            {
                return false;
            }

            // Both sides are lowercased before comparing, so a path that differs only in case
            // still matches.
            foreach(string wallpapersPath in wallpapersPaths)
            {
                if (node.Path.ToLowerInvariant().Equals(wallpapersPath.ToLowerInvariant()))
                {
                    return true;
                }
            }

            return false;
        }

        private bool IsInLocalManifest(ManifestNode node)
        {
            var fileNode = (FileEntry)node;
            return localManifestSignaturesHashSet.Contains(fileNode.DataSignature);
        }

        private bool IsNonFileNode(ManifestNode node)
        {
            return (node.Type != EntryType.File);
        }

        private bool IsDeleteOperation(ManifestNode node)
        {
            return (node.Operation == ManifestOperation.Delete);
        }

        private bool IsNonDataContent(ManifestNode node)
        {
            return (node.Content & ManifestContent.Data) == 0;
        }

        private bool IsOfflineAttributeOn(ManifestNode node)
        {
            return ((node.Attributes & FileAttributes.Offline) != 0);
        }

        private bool IsInBootMinimalSet(ManifestNode node)
        {
            return IsInMinimalHashSet(bootMinimalHashSet, node);
        }

        /// <summary>
        /// The login set is optional; without it, no node counts as a member of the login minimal
        /// set.
        /// </summary>
        private bool IsInLoginMinimalSet(ManifestNode node)
        {
            if (loginMinimalHashSet == null)
            {
                return false;
            }

            return IsInMinimalHashSet(loginMinimalHashSet, node);
        }

        /// <summary>
        /// A path listed in a dynamic set counts only if the static sieve's exclude list does not
        /// name it, so that exclude list overrides both dynamic sets.
        /// </summary>
        private bool IsInMinimalHashSet(HashSet<string> hashSet, ManifestNode node)
        {
            return ((hashSet.Contains(node.Path)) && IsNotExcludedByStaticSet(node));
        }

        private bool IsNotExcludedByStaticSet(ManifestNode node)
        {
            // Directory and name are lowercased for the exclude-list lookup, whereas
            // IsInStaticMinimalSet passes them in their original case.
            string dirPath = PathUtils.DirName(node.Path.ToLowerInvariant());
            return !staticMinimalSetSieve.IsFileInExcludeList(dirPath, node.Name.ToLowerInvariant());
        }

        private bool IsInStaticMinimalSet(ManifestNode node)
        {
            string dirPath = PathUtils.DirName(node.Path);
            return !staticMinimalSetSieve.IsFileNotInSieve(dirPath, node.Name);
        }

        /// <summary>
        /// For example, with a threshold of 1000, a node of size 999 is excluded, while one of size
        /// 1000 goes on to the later checks.
        /// </summary>
        private bool IsLowerThanSizeThresold(ManifestNode node)
        {
            return ((FileEntry)node).Size < StreamingSizeThreshold;
        }

        private bool IsInHardLinkGroup(ManifestNode node)
        {
            return steward.HasHardLinkGroup(node.Path);
        }

        private bool IsInHighestWins(ManifestNode node)
        {
            return highestWinsPredicate.IsFileInSieve(node);
        }

        private bool IsEncryptedInRestoreUser(ManifestNode node)
        {
            // All three must hold: the node is encrypted, the container needs user data restored,
            // and the prefetchEfsOnRestoreUserData setting is on. The setting is read last, and
            // only when the first two pass.
            return EfsUtils.IsEncryptedNode(node) && ContainerLore.NeedRestoreUserData(container) && PrefetchEfsOnRestoreUserData;
        }

        private bool IsMirageInstallationMsi(ManifestNode node)
        {
            // Compares ignoring case. When mirageMsiLocation is null the comparison yields false,
            // so no node matches.
            return node.Path.Equals(mirageMsiLocation, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Public so it can be handed to Self.VisitManifest as a callback. Non-file nodes are
        /// skipped, and repeated signatures collapse into one set entry.
        /// </summary>
        public void CollectSignatureForNode(ManifestNode node)
        {
            if (node.Type != EntryType.File)
            {
                return;
            }

            var fileNode = node as FileEntry;
            localManifestSignaturesHashSet.Add(fileNode.DataSignature);
        }
    }
}
