/*
 * Decides whether a manifest node may be left out of a scan, based on the marquee's current state.
 * Upload initialisation skips nodes in the infrequent sieve, but only for normal uploads; restore
 * initialisation skips user-area nodes only when a system-only restore is needed; migration and
 * image-download initialisation always skip user-area nodes. Both sieve predicates are built once
 * from the container policy.
 */
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using static Ralsalia.Desktop.T;

namespace Ralsalia.Desktop.Service
{
    public class LazyScanLore : ILazyScanLore
    {
        /// <summary>
        /// Field initializers run before this body, so container and marquee are already set;
        /// policy changes made later are not seen by the predicates built here.
        /// </summary>
        public LazyScanLore()
        {
            IMacroExpander macroExpander = Self.CreateMacroExpander();
            infrequentSievePredicate = Self.CreateSievePredicate(macroExpander, MachineSieveType.Infrequent,
                container.Policy);
            userAreaSievePredicate = Self.CreateSievePredicate(macroExpander, container.Policy.UserArea);
        }

        public bool ShouldNotScan(ManifestNode node)
        {
            switch (marquee.State)
            {
                case DesktopState.UploadChanges_Initializing:
                    return ShouldNotScanForUpload(node);
                case DesktopState.Restore_Initializing:
                case DesktopState.RestoreUserData_Initializing:
                    return ShouldNotScanForRestore(node);
                case DesktopState.Migration_Initializing:
                case DesktopState.DownloadImage_Initializing:
                    return ShouldNotScanForBi(node);
                default:
                    // In every other state no node is skipped.
                    return false;
            }
        }

        bool ShouldNotScanForBi(ManifestNode node)
        {
            return userAreaSievePredicate.IsFileInSieve(node);
        }

        bool ShouldNotScanForUpload(ManifestNode node)
        {
            if (!NeedInfrequent())
                return false;

            return infrequentSievePredicate.IsFileInSieve(node);
        }

        bool NeedInfrequent()
        {
            // Only a normal upload leaves infrequent files out; other upload types scan them.
            return (marquee.CurrentUploadType == UploadType.Normal);
        }

        bool ShouldNotScanForRestore(ManifestNode node)
        {
            // A full restore scans everything, including the user area.
            if (!(ContainerLore.SystemOnlyRestoreNeeded(container)))
                return false;

            if (userAreaSievePredicate.IsFileInSieve(node))
                return true;

            return false;
        }

        readonly ISievePredicate infrequentSievePredicate;
        readonly ISievePredicate userAreaSievePredicate;
        readonly IMarquee marquee = Self.GetMarquee();
        readonly IContainer container = Self.GetContainer();
    }
}
