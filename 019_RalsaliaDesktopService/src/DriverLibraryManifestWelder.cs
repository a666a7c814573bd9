/*
 * Prepares the driver library content for manifests. GetDriverLibraryManifest reads the profile
 * manifest at the local driver library path. It keeps the USMT entry only when the server's action
 * flags call for a migration or a user-data restore. Otherwise it removes USMT and returns an
 * empty manifest if the library node is missing or has no entries left.
 * InjectDriverLibraryToManifest replaces the driver library nodes of a new local manifest with
 * those of the driver store manifest.
 */
using Ralsalia.Common;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
    public class DriverLibraryManifestWelder
    {
        private static bool NothingInProfileManifest(IManifest manifest)
        {
            // The node is cast to DirectoryEntry so that its Entries can be counted; a missing
            // node counts as empty.
            var driverLibrary = (DirectoryEntry) manifest.GetNode(T.Self.GetPathLore().GetPath(SpecialPath.LocalDriverLibraryPath));
            if (null == driverLibrary)
            {
                return true;
            }
            return driverLibrary.Entries.Count == 0;
        }

        private static void RemoveUsmt(IManifest manifest)
        {
            var driverLibrary = manifest.GetNode(T.Self.GetPathLore().GetPath(SpecialPath.LocalDriverLibraryPath));
            if (null == driverLibrary) return;

            driverLibrary.RemoveEntry("USMT");
        }

        private static bool NeedUsmt(IContainer container)
        {
            var actionFlags = (ActionFlags) container.ServerCvd.ActionFlags;

            return ActionFlagsUtility.IsMigration(actionFlags) ||
                   ActionFlagsUtility.IsRestoreUserData(actionFlags);
        }

        public static IManifest GetDriverLibraryManifest()
        {
            var container = T.Self.GetContainer();
            var onDiskManifest = container.Gofer.GetProfileManifest(T.Self.GetPathLore().GetPath(SpecialPath.LocalDriverLibraryPath));

            // For a migration or user-data restore, the on-disk manifest is returned unchanged,
            // USMT included.
            if (NeedUsmt(container))
            {
                return onDiskManifest;
            }

            RemoveUsmt(onDiskManifest);

            // Example: a library holding only USMT is left empty by RemoveUsmt, so a new empty
            // Manifest is returned instead of the on-disk one.
            if (NothingInProfileManifest(onDiskManifest))
            {
                return new Manifest();
            }

            return onDiskManifest;
        }

        public static IStreamingManifest InjectDriverLibraryToManifest(IStreamingManifest newStreamingLocalManifest,
                                                              IStreamingManifest driverStoreManifest,
                                                              IStreamingManifest localSievedManifest)
        {
            // Without a driver store manifest there is nothing to inject, so the new manifest is
            // returned as it is.
            if (null == driverStoreManifest)
            {
                return newStreamingLocalManifest;
            }

            var driverLibraryPath = T.Self.GetPathLore().GetPath(SpecialPath.LocalDriverLibraryPath);

            // Nodes for which PathUtils.IsChild against the driver library path holds are pruned
            // from the new manifest. Nodes passing the same test are then copied in from the
            // driver store manifest.
            var manifestWithoutDriverLibrary = T.Self.PruneFromManifestStreaming(newStreamingLocalManifest,
                                                                        node =>
                                                                        PathUtils.IsChild(node.Path, driverLibraryPath));

            return T.Self.ConditionalCopyNodes(manifestWithoutDriverLibrary,
                                           driverStoreManifest,
                                           node => PathUtils.IsChild(node.Path, driverLibraryPath));
        }
    }
}
