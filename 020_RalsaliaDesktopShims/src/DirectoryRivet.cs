/*
 * Schedules, through an IPivotDrafter, the after-boot replacement of one directory by its
 * translated future copy. Every manifest entry under the directory is moved into place, and its
 * hard links are rebuilt. The static entry point builds a one-shot instance whose fields hold the
 * collaborators for that single run. Go first undoes earlier plans for the directory, moves the
 * current directory aside into the eviction directory and moves the translated directory into its
 * place. RivetByManifest then walks the manifest, moves each child node and gathers hard-link
 * groups, and the links are scheduled last.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;

namespace Ralsalia.Desktop.Shims {
    public class DirectoryRivet {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(DirectoryRivet));

        private string path;
        private IStreamingManifest manifest;
        private IHardLinkBouncer bouncer;
        private IHardLinkSteward steward;
        private IPivotDrafter pivotDrafter;
        private IPathTranslator pathTranslator;
        private IPathLore pathLore = T.Self.GetPathLore();
        /// <summary>
        /// Keyed by hard-link group master and compared ignoring case. Each value is the full link
        /// list reported for one node of that group, and a later node of the same group replaces
        /// the earlier list.
        /// </summary>
        private Dictionary<string, List<string>> hardlinksToMake =
            new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        private DirectoryRivet(string path, IStreamingManifest manifest, IHardLinkBouncer bouncer,
            IHardLinkSteward steward, IPivotDrafter pivotDrafter, IPathTranslator pathTranslator) {
            this.path = path;
            this.manifest = manifest;
            this.bouncer = bouncer;
            this.steward = steward;
            this.pivotDrafter = pivotDrafter;
            this.pathTranslator = pathTranslator;
        }

        public static void PlaceDirectoryFromManifest(string path, IStreamingManifest manifest,
             IHardLinkBouncer bouncer, IHardLinkSteward steward,
            IPivotDrafter pivotDrafter, IPathTranslator pathTranslator) {
            logger.InfoFormat("Riveting path from Base Image: {0}", path);
            new DirectoryRivet(path, manifest, bouncer, steward, pivotDrafter, pathTranslator).Go();
        }

        private void Go() {
            string futurePath = pathTranslator.TranslatePath(path);
            pivotDrafter.UndoDirectoryAfterBoot(path);
            // Scheduled before the next move, so the current directory is asked to leave the name
            // before the translated directory is asked to take it.
            pivotDrafter.MoveDirAfterBoot(path, EvictedDir(path));
            pivotDrafter.MoveDirAfterBoot(futurePath, path);
            RivetByManifest();
        }

        private void RivetByManifest() {
            foreach (ManifestNode node in manifest) {
                if (PathUtils.IsChild(node.Path, path)) {
                    RivetNode(node);
                    // Copies the steward's links into a list so their count can be checked; a node
                    // with no links adds nothing.
                    List<string> links = new List<string>(steward.GetHardLinks(node.Path));
                    if (links.Count != 0) {
                        CollectLinksToMake(node.Path, links);
                    }
                }
            }
            // Runs after every node has been scheduled, so the links are planned once the moved
            // files are already in the plan.
            RivetHardlinks();
        }

        private void RivetNode(ManifestNode node) {
            string futurePath = pathTranslator.TranslatePath(node.Path);

            if (node.Type == EntryType.File) {
                pivotDrafter.MoveFileAfterBoot(futurePath, node.Path);
            } else {
                pivotDrafter.MoveDirAfterBoot(futurePath, node.Path);
            }
        }

        private void CollectLinksToMake(string path, List<string> links) {
            string hardLinkGroupMaster = bouncer.GetHardLinkGroupMaster(path);
            hardlinksToMake[hardLinkGroupMaster] = links;
        }

        private void RivetHardlinks() {
            foreach (string master in hardlinksToMake.Keys) {
                RivetHardlinks(master, hardlinksToMake[master]);
            }
        }

        private void RivetHardlinks(string master, List<string> links) {
            foreach (string link in links) {
                // A link equal to the master, ignoring case, is skipped, since a path is not
                // hard-linked onto itself.
                if (String.Compare(master, link, StringComparison.OrdinalIgnoreCase) != 0) {
                    pivotDrafter.MakeHardLinkAfterBoot(master, link);
                }
            }
        }

        /// <summary>
        /// Example: "C:\Windows\servicing" keeps "servicing" and is given that name under the
        /// eviction directory from pathLore.
        /// </summary>
        private string EvictedDir(string path) {
            string lastComponent = PathUtils.FileName(path);
            return PathUtils.FullPath(pathLore.GetPath(SpecialPath.EvictionDir), lastComponent);
        }
    }
}
